using System.Runtime.Serialization;

namespace Veldevik.Scripter
{
    /// <summary>
    /// The result of compiling a script; it is sent between processes.
    /// </summary>
    [DataContract]
    public class ScriptCompilationResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether the script compiled without errors.
        /// </summary>
        [DataMember]
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the compiler's error messages.
        /// </summary>
        [DataMember]
        public string[] Errors { get; set; }
    }
}
