using System.Collections.ObjectModel;
using ZalreMex.Check.Infrastructure;
using ZalreMex.Check.Models;
using ZalreMex.Check.Services;

namespace ZalreMex.Check.ViewModels;

/// <summary>
/// One scan step as the window shows it: status, summary, duration and findings.
/// </summary>
public sealed class ScanStepViewModel(ScanStepDefinition definition) : NotifyBase
{
    private string _status = "pending";
    private string? _summary;
    private long? _durationMs;
    private List<string>? _emailAddresses;

    public string Id => definition.Id;
    public string Label => definition.Label;
    public string Description => definition.Description;
    public ObservableCollection<ScanFinding> Findings { get; } = [];

    public string Status
    {
        get => _status;
        private set
        {
            if (Set(ref _status, value)) Raise(nameof(StatusCaption));
        }
    }

    public string? Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    public long? DurationMs
    {
        get => _durationMs;
        private set => Set(ref _durationMs, value);
    }

    /// <summary>Russian caption of the status for the window.</summary>
    public string StatusCaption => Status switch
    {
        "running" => "Выполняется",
        "completed" => "Готово",
        "failed" => "Ошибка",
        "cancelled" => "Отменено",
        _ => "Ожидает"
    };

    /// <summary>Back to "pending" with no result, before a new scan.</summary>
    public void Reset()
    {
        Status = "pending";
        Summary = null;
        DurationMs = null;
        _emailAddresses = null;
        Findings.Clear();
    }

    public void SetRunning() => Status = "running";

    /// <summary>Takes the step's result: status, summary, duration, findings and addresses.</summary>
    public void Apply(ScanStepResult result)
    {
        Status = result.Status;
        Summary = result.Summary;
        DurationMs = result.DurationMs;
        _emailAddresses = result.EmailAddresses;
        Findings.Clear();
        foreach (var finding in result.Findings) Findings.Add(finding);
    }

    public void SetCancelled()
    {
        Status = "cancelled";
        Summary = "Этап остановлен до завершения.";
    }

    /// <summary>The step's current state as a result for interim and failure reports.</summary>
    public ScanStepResult ToResult() => new()
    {
        Id = Id,
        Label = Label,
        Description = Description,
        Status = Status,
        Summary = Summary,
        DurationMs = DurationMs,
        Findings = [.. Findings],
        EmailAddresses = _emailAddresses
    };
}
