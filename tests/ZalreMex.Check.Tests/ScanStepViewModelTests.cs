/*
 * Checks that ScanStepViewModel.ToResult carries everything Apply took, and that Reset and
 * SetCancelled change what it reports.
 */
using ZalreMex.Check.Models;
using ZalreMex.Check.Services;
using ZalreMex.Check.ViewModels;

namespace ZalreMex.Check.Tests;

public sealed class ScanStepViewModelTests
{
    [Fact]
    public void ToResult_CarriesAnAppliedStep_AndResetOrCancelClearsIt()
    {
        var step = new ScanStepViewModel(ScanService.Steps.Single(definition => definition.Id == "browser.artifacts"));
        step.SetRunning();
        step.Apply(new ScanStepResult
        {
            Id = step.Id,
            Label = step.Label,
            Status = "completed",
            Summary = "Профилей браузеров: 1",
            DurationMs = 12,
            Findings = [new ScanFinding { RuleId = "browser.artifacts.history", Category = "browser", Title = "t", Severity = "warning" }],
            EmailAddresses = ["player@mail.ru"]
        });

        // Taken before Reset. ToResult copies Findings into a new list, so clearing the view
        // model's findings leaves this report's findings intact.
        var report = step.ToResult();
        step.Reset();
        var cancelled = new ScanStepViewModel(ScanService.Steps[0]);
        cancelled.SetCancelled();

        Assert.Equal(("completed", 12L, "browser.artifacts.history"), (report.Status, report.DurationMs!.Value, Assert.Single(report.Findings).RuleId));
        Assert.Equal(["player@mail.ru"], report.EmailAddresses);
        // After Reset the step reports "pending", no findings and null addresses.
        Assert.Equal(("pending", 0, null), (step.ToResult().Status, step.ToResult().Findings.Count, step.ToResult().EmailAddresses));
        Assert.Equal("cancelled", cancelled.ToResult().Status);
    }
}
