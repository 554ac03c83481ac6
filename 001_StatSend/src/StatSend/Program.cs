/*
 * Entry point that runs the statistics engine on the command-line arguments and always shuts down
 * logging and configuration afterwards.
 */
using ConfigLib;
using LoggerLib;
using System;
using System.Threading;

namespace StatSend
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                Engine.RunEngine(args);
            }
            catch { }
            finally
            {
                try
                {
                    // Flushes the logger, waits one second, then disposes the logger and then the
                    // config; any error here is swallowed.
                    LoggerCorewrap.Flush();
                    Thread.Sleep(1000);
                    LoggerCorewrap.Dispose();
                    ConfigCorewrap.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
