/*
 * Exception for an input line the shell cannot match; its message quotes the whole line, and
 * Main's loop prints it.
 */
using System;

namespace Vfs.CommandLine
{
    class NotRecognizedCommand : Exception
    {
        string line;
        public NotRecognizedCommand(string line)
        {
            this.line = line;
        }
        public override string Message
        {
            get
            {
                return "Command '" + line + "' was not recognized";
            }
        }
    }
}
