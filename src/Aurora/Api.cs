using System;
using System.Reflection;

namespace Aurora.Api
{
    /// <summary>
    /// Writes one line per call to standard error: time, logger name, level and text.
    /// </summary>
    public class Logger
    {
        private readonly string _name;

        public Logger(string name)
        {
            _name = name;
        }

        public void I(string message, string funcName = "")
        {
            Write("INFO", message, funcName);
        }

        public void Info(string message)
        {
            Write("INFO", message, "");
        }

        public void E(string message, string funcName = "")
        {
            Write("ERROR", message, funcName);
        }

        public void FuncE(string message, string funcName = "")
        {
            Write("ERROR", message, funcName);
        }

        private void Write(string level, string message, string funcName)
        {
            // A null or empty funcName adds nothing; "Print" becomes "[Print] ".
            string func = string.IsNullOrEmpty(funcName) ? "" : $"[{funcName}] ";
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {_name} {level} {func}{message}");
        }
    }

    public static class VersionChecker
    {
        public static void Print(AssemblyName assemblyName)
        {
            // Logs "Name Version" under the logger name "VersionChecker", tagged [Print].
            new Logger("VersionChecker").I($"{assemblyName.Name} {assemblyName.Version}", nameof(Print));
        }
    }
}

namespace Aurora.Api.Services
{
}

namespace Aurora.View
{
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns false and raises nothing when the default comparer finds the values equal.
        /// Otherwise it stores the value and raises the event with the caller's member name, so a
        /// setter that calls it reports its own property.
        /// </summary>
        public virtual bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Does nothing when there are no subscribers.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
