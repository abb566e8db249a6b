using System.Text.Json;
using System.Text.Json.Serialization;

namespace DevInbox.Providers.Todoist.Models;

/// <summary>
/// Todoist task/item representation.
/// </summary>
[JsonConverter(typeof(TodoistTaskConverter))]
public sealed record TodoistTask(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("project_id")] string ProjectId,
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("due")] TodoistDue? Due,
    [property: JsonPropertyName("priority")] int Priority,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("updated_at")] DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("labels")] IReadOnlyList<string>? Labels,
    [property: JsonPropertyName("assignee_id")] string? AssigneeId,
    [property: JsonPropertyName("url")] string Url
);

/// <summary>
/// Todoist project representation.
/// </summary>
[JsonConverter(typeof(TodoistProjectConverter))]
public sealed record TodoistProject(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("order")] int Order,
    [property: JsonPropertyName("color")] string? Color,
    [property: JsonPropertyName("is_collapsed")] bool IsCollapsed,
    [property: JsonPropertyName("is_shared")] bool IsShared,
    [property: JsonPropertyName("is_favorite")] bool IsFavorite,
    [property: JsonPropertyName("is_archived")] bool IsArchived,
    [property: JsonPropertyName("can_assign_tasks")] bool CanAssignTasks,
    [property: JsonPropertyName("view_style")] string? ViewStyle,
    [property: JsonPropertyName("created_at")] DateTimeOffset? CreatedAt,
    [property: JsonPropertyName("updated_at")] DateTimeOffset? UpdatedAt,
    [property: JsonPropertyName("parent_id")] string? ParentId,
    [property: JsonPropertyName("is_inbox_project")] bool? IsInboxProject,
    [property: JsonPropertyName("workspace_id")] string? WorkspaceId,
    [property: JsonPropertyName("folder_id")] string? FolderId,
    [property: JsonPropertyName("url")] string? Url
);

/// <summary>
/// Todoist saved filter (from the Sync API).
/// </summary>
[JsonConverter(typeof(TodoistFilterConverter))]
public sealed record TodoistFilter(string Id, string Name, string? Query, string? Color, int Order);

public sealed record TodoistDue(
    [property: JsonPropertyName("date")] string? Date,
    [property: JsonPropertyName("datetime")] DateTimeOffset? DateTime,
    [property: JsonPropertyName("timezone")] string? Timezone,
    [property: JsonPropertyName("string")] string? String,
    [property: JsonPropertyName("is_recurring")] bool IsRecurring
);

/// <summary>
/// Custom JSON converter for TodoistProject to handle both "order" and "child_order" formats.
/// </summary>
public sealed class TodoistProjectConverter : JsonConverter<TodoistProject>
{
    /// <summary>
    /// Buffers the object with JsonDocument.ParseValue, which also advances the reader past it.
    /// Only id and name are required: GetProperty throws KeyNotFoundException when either is
    /// absent, and a JSON null for them becomes an empty string. Other fields default when absent,
    /// but GetString and GetBoolean throw InvalidOperationException when a present value has the
    /// wrong JSON kind, e.g. is_shared: null.
    /// </summary>
    public override TodoistProject Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Every value is copied out into locals before returning, so nothing refers to the
        // document after it is disposed.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        var id = root.GetProperty("id").GetString() ?? "";
        var name = root.GetProperty("name").GetString() ?? "";

        string? description = null;
        if (root.TryGetProperty("description", out var descProp))
        {
            description = descProp.GetString();
        }

        // Handle both "order" and "child_order"
        var order = 0;
        // order wins when both keys exist, even if it fails to parse. TryParse works on the raw
        // JSON text and resets order to 0 on failure: 3 gives 3, but a quoted "3" keeps its quotes
        // in raw text and 2.5 is not an integer, so both give 0.
        if (root.TryGetProperty("order", out var orderProp))
        {
            int.TryParse(orderProp.GetRawText(), out order);
        }
        else if (root.TryGetProperty("child_order", out var childOrderProp))
        {
            int.TryParse(childOrderProp.GetRawText(), out order);
        }

        var color = root.TryGetProperty("color", out var colorProp) ? colorProp.GetString() : null;
        // A missing flag is false; a present one must be JSON true or false.
        var isCollapsed = root.TryGetProperty("is_collapsed", out var collapsedProp) && collapsedProp.GetBoolean();
        var isShared = root.TryGetProperty("is_shared", out var sharedProp) && sharedProp.GetBoolean();
        var isFavorite = root.TryGetProperty("is_favorite", out var favoriteProp) && favoriteProp.GetBoolean();
        var isArchived = root.TryGetProperty("is_archived", out var archivedProp) && archivedProp.GetBoolean();
        var canAssignTasks = root.TryGetProperty("can_assign_tasks", out var assignProp) && assignProp.GetBoolean();
        var viewStyle = root.TryGetProperty("view_style", out var viewProp) ? viewProp.GetString() : null;

        DateTimeOffset? createdAt = null;
        // Timestamps stay null when missing, null or unparsable, unlike tasks, which fall back to
        // the current time.
        if (root.TryGetProperty("created_at", out var createdProp) && createdProp.ValueKind == JsonValueKind.String
            && createdProp.TryGetDateTimeOffset(out var created))
        {
            createdAt = created;
        }

        DateTimeOffset? updatedAt = null;
        if (root.TryGetProperty("updated_at", out var updatedProp) && updatedProp.ValueKind == JsonValueKind.String
            && updatedProp.TryGetDateTimeOffset(out var updated))
        {
            updatedAt = updated;
        }

        var parentId = root.TryGetProperty("parent_id", out var parentProp) ? parentProp.GetString() : null;

        // Handle both "inbox_project" and "is_inbox_project"
        bool? isInboxProject = null;
        // When neither key exists the value stays null, and Write then leaves the key out.
        if (root.TryGetProperty("is_inbox_project", out var inboxProp))
        {
            isInboxProject = inboxProp.GetBoolean();
        }
        else if (root.TryGetProperty("inbox_project", out var inboxProp2))
        {
            isInboxProject = inboxProp2.GetBoolean();
        }

        var workspaceId = root.TryGetProperty("workspace_id", out var workspaceProp) ? workspaceProp.GetString() : null;
        var folderId = root.TryGetProperty("folder_id", out var folderProp) ? folderProp.GetString() : null;
        var url = root.TryGetProperty("url", out var urlProp) ? urlProp.GetString() : null;

        return new TodoistProject(
            Id: id,
            Name: name,
            Description: description,
            Order: order,
            Color: color,
            IsCollapsed: isCollapsed,
            IsShared: isShared,
            IsFavorite: isFavorite,
            IsArchived: isArchived,
            CanAssignTasks: canAssignTasks,
            ViewStyle: viewStyle,
            CreatedAt: createdAt,
            UpdatedAt: updatedAt,
            ParentId: parentId,
            IsInboxProject: isInboxProject,
            WorkspaceId: workspaceId,
            FolderId: folderId,
            Url: url
        );
    }

    /// <summary>
    /// Uses the names Read checks first. A null string property is written as JSON null, while null
    /// timestamps and a null inbox flag are left out. Dates use the round-trip format O, which
    /// keeps the offset.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, TodoistProject value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("id", value.Id);
        writer.WriteString("name", value.Name);
        writer.WriteString("description", value.Description);
        // Always written as order, never child_order.
        writer.WriteNumber("order", value.Order);
        writer.WriteString("color", value.Color);
        writer.WriteBoolean("is_collapsed", value.IsCollapsed);
        writer.WriteBoolean("is_shared", value.IsShared);
        writer.WriteBoolean("is_favorite", value.IsFavorite);
        writer.WriteBoolean("is_archived", value.IsArchived);
        writer.WriteBoolean("can_assign_tasks", value.CanAssignTasks);
        writer.WriteString("view_style", value.ViewStyle);
        if (value.CreatedAt.HasValue)
            writer.WriteString("created_at", value.CreatedAt.Value.ToString("O"));
        if (value.UpdatedAt.HasValue)
            writer.WriteString("updated_at", value.UpdatedAt.Value.ToString("O"));
        writer.WriteString("parent_id", value.ParentId);
        if (value.IsInboxProject.HasValue)
            writer.WriteBoolean("is_inbox_project", value.IsInboxProject.Value);
        writer.WriteString("workspace_id", value.WorkspaceId);
        writer.WriteString("folder_id", value.FolderId);
        writer.WriteString("url", value.Url);
        writer.WriteEndObject();
    }
}

/// <summary>
/// Custom JSON converter for TodoistFilter to handle filter "item_order" format.
/// </summary>
public sealed class TodoistFilterConverter : JsonConverter<TodoistFilter>
{
    /// <summary>
    /// Unlike the project reader, every field is optional: a missing id or name gives an empty
    /// string, and a missing query or color gives null.
    /// </summary>
    public override TodoistFilter Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        // Handle both string and long int for ID
        string id = "";
        if (root.TryGetProperty("id", out var idProp))
        {
            // A numeric id such as 123 becomes "123", and GetInt64 throws for fractions or values
            // beyond the long range. Other kinds go to GetString, which gives null for JSON null
            // (kept as an empty string) and throws for non-strings.
            if (idProp.ValueKind == JsonValueKind.Number)
            {
                id = idProp.GetInt64().ToString();
            }
            else
            {
                id = idProp.GetString() ?? "";
            }
        }

        var name = root.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? "" : "";
        var query = root.TryGetProperty("query", out var queryProp) ? queryProp.GetString() : null;

        // Handle both string and int for color
        string? color = null;
        if (root.TryGetProperty("color", out var colorProp))
        {
            // A numeric color such as 30 becomes the text "30"; GetInt32 throws for fractions or
            // values outside int.
            if (colorProp.ValueKind == JsonValueKind.Number)
            {
                color = colorProp.GetInt32().ToString();
            }
            else
            {
                color = colorProp.GetString();
            }
        }

        var order = 0;
        // item_order takes precedence over order, with the same raw-text parsing as projects: a
        // non-integer value leaves 0.
        if (root.TryGetProperty("item_order", out var itemOrderProp))
        {
            int.TryParse(itemOrderProp.GetRawText(), out order);
        }
        else if (root.TryGetProperty("order", out var orderProp))
        {
            int.TryParse(orderProp.GetRawText(), out order);
        }

        return new TodoistFilter(id, name, query, color, order);
    }

    /// <summary>
    /// Writes id and color as JSON strings even when they were read as numbers, and writes the
    /// order under item_order.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, TodoistFilter value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("id", value.Id);
        writer.WriteString("name", value.Name);
        writer.WriteString("query", value.Query);
        writer.WriteString("color", value.Color);
        writer.WriteNumber("item_order", value.Order);
        writer.WriteEndObject();
    }
}
