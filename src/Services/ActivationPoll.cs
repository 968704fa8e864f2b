/*
 * Maps how long the activation code screen has been shown to a poll interval: 5 seconds under 2
 * minutes, 30 seconds under 10 minutes, then 60 seconds.
 */
namespace SelviLio.Services;

/// <summary>Adaptive Premium-activation poll cadence — fast when the code screen just
/// appeared, decaying to a steady background interval afterwards.</summary>
public static class ActivationPoll
{
    public static TimeSpan Interval(TimeSpan shownFor)
    {
        if (shownFor < TimeSpan.FromMinutes(2)) return TimeSpan.FromSeconds(5);
        if (shownFor < TimeSpan.FromMinutes(10)) return TimeSpan.FromSeconds(30);
        return TimeSpan.FromSeconds(60);
    }
}
