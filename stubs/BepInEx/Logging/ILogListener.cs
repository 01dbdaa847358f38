// Stand-in for BepInEx's ILogListener: receives every line any log source writes.
namespace BepInEx.Logging
{
    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }
}
