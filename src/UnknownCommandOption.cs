/*
 * Exception thrown by the listing code for an unknown one-character option; its message names that
 * character, and Main prints it.
 */
using System;

namespace Vfs.CommandLine
{
    class UnknownCommandOption : Exception
    {
        char option;
        public UnknownCommandOption(char option)
        {
            this.option = option;
        }
        public override string Message
        {
            get
            {
                return "Command option '" + option + "' is not known";
            }
        }
    }
}
