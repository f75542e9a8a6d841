/*
 * Immutable display row for one onboarding step and its completion state.
 */
namespace NorlaVia.Desktop.ViewModels;

public sealed record OnboardingStepRowVm(string StepKey, string Label, bool IsCompleted, bool IsCurrent);
