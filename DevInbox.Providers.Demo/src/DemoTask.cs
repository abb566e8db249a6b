/*
 * Demo task with project, priority and optional due date; only Read can change.
 */
namespace DevInbox.Providers.Demo;

internal sealed record DemoTask(
    string Id,
    string ProjectId,
    string ProjectName,
    string Title,
    string Description,
    int Priority,
    DateTimeOffset? DueDate,
    DateTimeOffset Created)
{ public bool Read { get; set; } }
