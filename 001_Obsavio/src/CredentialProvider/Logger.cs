/*
 * Provides static tracing helpers called at method entry and exit across the provider, plus a file
 * logger for text. The method-trace helpers read the caller's stack frame. LogText appends
 * timestamped lines to a fixed file and swallows any failure, so logging can never raise an error
 * into the logon path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Obsavio.CredentialProvider
{
    public class Logger
    {
        /// <summary>
        /// Fixed path of the log file that LogText appends to.
        /// </summary>
        private const string FILE = @"C:\Windows\ServiceProfiles\LocalService\AppData\Roaming\Obsavio\logs\Credprov.log";

        public string LogPrefix { get; set; }

        public void Fatal(string message)
        {
        }

        public void Error(string message)
        {
        }

        public void Warn(string message)
        {
        }

        public void Info(string message)
        {
        }

        public void Debug(string message)
        {
        }

        /// <summary>
        /// Because of Conditional, calls to this method are removed at compile time unless
        /// HEAVYLOGS is defined.
        /// </summary>
        [Conditional("HEAVYLOGS")]
        public static void LogText(string text)
        {
            try
            {
                Console.WriteLine(text);
                // Writes a line such as "2020-01-31 13:05:09,123 text", with milliseconds after
                // the comma and a trailing newline.
                File.AppendAllText(FILE, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss,fff} {text}\n");
            }
            catch (Exception)
            {
                // The inner try keeps a failing console from raising an error out of the fallback
                // as well.
                try
                {
                    Console.WriteLine("(Skipped logging)");
                }
                catch (Exception) { }
            }
        }

        public static void LogException(Exception e)
        {
            // Walks to the innermost exception. For an outer exception holding A, which holds B, e
            // becomes A, then B, then stops. An exception with no inner ends as null.
            do
            {
                e = e.InnerException;
            } while (e?.InnerException != null);
        }

        /// <summary>
        /// NoInlining keeps this method as its own stack frame, so frame 1 is the real caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogMethodCall()
        {
            var st = new StackTrace();
            var frame = st.GetFrame(1);
            var method = frame.GetMethod();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogMethodCall(params object[] par)
        {
            var st = new StackTrace();
            var frame = st.GetFrame(1);
            var method = frame.GetMethod();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogMethodLeave()
        {
            var st = new StackTrace();
            var frame = st.GetFrame(1);
            var method = frame.GetMethod();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogMethodLeave(object returnVal)
        {
            var st = new StackTrace();
            var frame = st.GetFrame(1);
            var method = frame.GetMethod();
        }
    }
}
