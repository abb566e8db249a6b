using System.Text.Json;
using System.Text.Json.Serialization;

namespace DevInbox.Providers.Todoist.Models;

/// <summary>
/// JSON converter for TodoistTask, including its nested due information.
/// </summary>
public sealed class TodoistTaskConverter : JsonConverter<TodoistTask>
{
    /// <summary>
    /// Buffers the object with JsonDocument.ParseValue, advancing the reader past it. String fields
    /// must be JSON strings or null: a numeric id, for example, makes GetString throw.
    /// </summary>
    public override TodoistTask Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        var id = root.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "";
        var projectId = root.TryGetProperty("project_id", out var projectProp) ? projectProp.GetString() ?? "" : "";
        var content = root.TryGetProperty("content", out var contentProp) ? contentProp.GetString() ?? "" : "";
        var description = root.TryGetProperty("description", out var descProp) ? descProp.GetString() : null;

        TodoistDue? due = null;
        // A missing due key and due: null both give a null Due; any other value must be an object,
        // or TryGetProperty throws.
        if (root.TryGetProperty("due", out var dueProp) && dueProp.ValueKind != JsonValueKind.Null)
        {
            var date = dueProp.TryGetProperty("date", out var dateProp) ? dateProp.GetString() : null;
            DateTimeOffset? dateTime = null;
            if (dueProp.TryGetProperty("datetime", out var datetimeProp) && datetimeProp.TryGetDateTimeOffset(out var dt))
            {
                dateTime = dt;
            }
            var timezone = dueProp.TryGetProperty("timezone", out var tzProp) ? tzProp.GetString() : null;
            var stringDate = dueProp.TryGetProperty("string", out var stringProp) ? stringProp.GetString() : null;
            var isRecurring = dueProp.TryGetProperty("is_recurring", out var recurringProp) && recurringProp.GetBoolean();
            due = new TodoistDue(date, dateTime, timezone, stringDate, isRecurring);
        }

        // The default 1 holds only when the key is missing; TryParse on raw text sets 0 on
        // failure. So 4 gives 4, no key gives 1, and a quoted "4" gives 0.
        var priority = 1;
        if (root.TryGetProperty("priority", out var priorityProp))
        {
            int.TryParse(priorityProp.GetRawText(), out priority);
        }

        // Falls back to the moment of reading when the key is absent or its string does not parse,
        // so repeated reads of such a task give different times.
        var createdAt = DateTimeOffset.UtcNow;
        if (root.TryGetProperty("created_at", out var createdProp) && createdProp.TryGetDateTimeOffset(out var created))
        {
            createdAt = created;
        }

        var updatedAt = DateTimeOffset.UtcNow;
        if (root.TryGetProperty("updated_at", out var updatedProp) && updatedProp.TryGetDateTimeOffset(out var updated))
        {
            updatedAt = updated;
        }

        IReadOnlyList<string>? labels = null;
        // Null entries are skipped, so ["a", null] yields ["a"], and non-string entries throw. An
        // empty array gives an empty list, while a missing key or a non-array value leaves Labels
        // null.
        if (root.TryGetProperty("labels", out var labelsProp) && labelsProp.ValueKind == JsonValueKind.Array)
        {
            var labelList = new List<string>();
            foreach (var labelElement in labelsProp.EnumerateArray())
            {
                var label = labelElement.GetString();
                if (label is not null)
                {
                    labelList.Add(label);
                }
            }
            labels = labelList;
        }

        // Handle both "assignee_id" and "responsible_uid"
        string? assigneeId = null;
        // assignee_id wins whenever the key exists, even with a null value.
        if (root.TryGetProperty("assignee_id", out var assigneeProp))
        {
            assigneeId = assigneeProp.GetString();
        }
        else if (root.TryGetProperty("responsible_uid", out var responsibleProp))
        {
            assigneeId = responsibleProp.GetString();
        }

        var url = root.TryGetProperty("url", out var urlProp) ? urlProp.GetString() : null;

        return new TodoistTask(
            Id: id,
            ProjectId: projectId,
            Content: content,
            Description: description,
            Due: due,
            Priority: priority,
            CreatedAt: createdAt,
            UpdatedAt: updatedAt,
            Labels: labels,
            AssigneeId: assigneeId,
            Url: url ?? ""
        );
    }

    /// <summary>
    /// created_at and updated_at are always written in round-trip format O, so a written task reads
    /// back with its own times instead of the current time.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, TodoistTask value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("id", value.Id);
        writer.WriteString("project_id", value.ProjectId);
        writer.WriteString("content", value.Content);
        writer.WriteString("description", value.Description);
        if (value.Due is not null)
        {
            writer.WritePropertyName("due");
            writer.WriteStartObject();
            writer.WriteString("date", value.Due.Date);
            if (value.Due.DateTime.HasValue)
                writer.WriteString("datetime", value.Due.DateTime.Value.ToString("O"));
            writer.WriteString("timezone", value.Due.Timezone);
            writer.WriteString("string", value.Due.String);
            writer.WriteBoolean("is_recurring", value.Due.IsRecurring);
            writer.WriteEndObject();
        }
        writer.WriteNumber("priority", value.Priority);
        writer.WriteString("created_at", value.CreatedAt.ToString("O"));
        writer.WriteString("updated_at", value.UpdatedAt.ToString("O"));
        if (value.Labels is not null)
        {
            writer.WritePropertyName("labels");
            writer.WriteStartArray();
            foreach (var label in value.Labels)
            {
                writer.WriteStringValue(label);
            }
            writer.WriteEndArray();
        }
        writer.WriteString("assignee_id", value.AssigneeId);
        writer.WriteString("url", value.Url);
        writer.WriteEndObject();
    }
}
