namespace Veldevik.Scripter
{
    /// <summary>
    /// The language a script is written in.
    /// </summary>
    public enum ScriptLanguage
    {
        /// <summary>
        /// Only VisualBasic changes compilation. Auto and CSharp both compile as C#.
        /// </summary>
        Auto,
        CSharp,
        VisualBasic
    }
}
