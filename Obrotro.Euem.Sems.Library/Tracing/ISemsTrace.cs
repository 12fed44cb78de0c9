namespace Obrotro.Euem.Sems.Library.Tracing
{
    /// <summary>The part of the library a trace line comes from.</summary>
    public enum SemsTraceComponent
    {
        ProcessNotification,
        Infrastructure
    }

    /// <summary>The metric a trace line belongs to, if any.</summary>
    public enum SemsTraceMetric
    {
        NotMetricRelated,
        Startup
    }

    /// <summary>Writes the library's trace lines.</summary>
    public interface ISemsTrace
    {
        void WriteLine(SemsTraceComponent component, SemsTraceMetric metric, string format, params object[] args);
    }
}
