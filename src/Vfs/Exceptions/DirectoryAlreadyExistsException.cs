using System;

namespace Vfs.Exceptions
{
    /// <summary>
    /// Thrown by mkdir when the folder it would make is already there.
    /// </summary>
    public class DirectoryAlreadyExistsException : Exception
    {
        public override string Message
        {
            get
            {
                return "The directory already exists";
            }
        }
    }
}
