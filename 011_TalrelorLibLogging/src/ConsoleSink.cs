/*
 * Writes log entries to the console, colouring each line by its level. The entry path sets the
 * foreground colour, then joins header, message and optional properties into one line. It passes
 * that line to WriteLine(string) for output and restores the original colour in every case.
 * WriteLine(string) picks the output route and, like the entry path, reports unexpected failures
 * to the debug output and asks the logger to remove this sink.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Talrelor.Lib.Xml;

namespace Talrelor.Lib.Logging
{
    /// <summary>
    /// ConsoleSink - used to log LogEntry's to the Console
    /// </summary>
    public class ConsoleSink : SinkBase
    {
        ConsoleTraceListener console;        

        /// <summary>
        /// The default constructor.  
        /// Creates a new ConsoleSink with a correct trace listener that is the Console/Debug window.
        /// </summary>
        public ConsoleSink()
        {
            // The name ends in "sink", so EqualsConfiguration also matches it against a configured
            // name of plain "console".
            this.Name = "consolesink";
            console = new ConsoleTraceListener();
        }

        /// <summary>
        /// Puts the specified LogEntry to the Console or the Debug window.
        /// </summary>
        /// <param name="entry"></param>
        protected override void WriteLine(LogEntry entry)
        {
            // Set the console color based on the entry message priority.
            ConsoleColor originalColor = Console.ForegroundColor;
            // Starting from the current colour means Info and any other unlisted level keep the
            // colour already in use.
            ConsoleColor consoleColor =  originalColor;

            switch (entry.Level)
            {
                case LogLevel.Debug:
                    consoleColor = ConsoleColor.Gray;
                    break;
                case LogLevel.Error:
                    consoleColor = ConsoleColor.Red;
                    break;
                case LogLevel.Fatal:
                    consoleColor = ConsoleColor.Red;
                    break;
                case LogLevel.Warn:
                    consoleColor = ConsoleColor.Yellow;
                    break;
            }

            if (consoleColor != originalColor)
            {
                Console.ForegroundColor = consoleColor;
            }

            // Output goes through WriteLine(string), which catches its own errors. This handler
            // therefore mainly sees failures while building the header or properties.
            try
            {
                var message = new StringBuilder();

                message.Append(entry.MakeHeader(Delimeter));
                message.Append(entry.Message);
                
                // Properties are appended only when present; a null collection skips that part.
                if(entry.Properties != null)
                {
                    message.Append(entry.MakeProperties(Delimeter));
                }
                WriteLine(message.ToString());


            }
            catch (Exception exc)
            {
                // Both messages go to the debugger output, not the console, so reporting a failing
                // console sink does not route back into this sink.
                Debug.WriteLine("Error during Write, removing sink '" + Name + "'", SelralinLogger.DefaultCategory);
                Debug.WriteLine(XmlFactory.Encode(exc), SelralinLogger.DefaultCategory);

                // Request logging object to unsubscribe this faulting sink from itself
                if (UnsubscribeSink != null)
                    UnsubscribeSink(this);
            }
            finally
            {
                // Set the console color back to original value.
                Console.ForegroundColor = originalColor;
            }
        }
    
        public override void WriteLine(String message)
        {
            try
            {
                // If the debugger is attached use the System.Console as more messages will be output using this
                // system e.g. Memory Profiler. All operations past the debugger doesn't show Memory Profiling info.
                // If the debugger is NOT attached then use the Trace Console. 
                // This way I don't expose two windows to Production and another for Debugging/Testing.
                if(Debugger.IsAttached)
                {
                    // With a debugger attached, text goes straight to Console, bypassing the trace
                    // listener.
                    Console.WriteLine(message);
                }
                else
                {
                    // The trace listener can be closed by another thread. The
                    // ObjectDisposedException handler below then falls back to writing with
                    // Console directly.
                    console.WriteLine(message);
                }
            }
            catch (ObjectDisposedException)
            {
                // Cannot access the Debug.Console because another thread requested the logger object to close.
                // Redirect message to the System.Console.
                Console.WriteLine(message);
            }
            catch (Exception exc)
            {
                Debug.WriteLine("Error during Write, removing sink '" + Name + "'", SelralinLogger.DefaultCategory);
                Debug.WriteLine(XmlFactory.Encode(exc), SelralinLogger.DefaultCategory);

                // Request logging object to unsubscribe this faulting sink from itself
                if (UnsubscribeSink != null)
                    UnsubscribeSink(this);
            }
        }      
    }
}
