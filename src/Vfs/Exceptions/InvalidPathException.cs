using System;

namespace Vfs.Exceptions
{
    /// <summary>
    /// Thrown for a path that names no entry a command may work on, such as "." or "..".
    /// </summary>
    public class InvalidPathException : Exception
    {
        public override string Message
        {
            get
            {
                return "The path is not valid";
            }
        }
    }
}
