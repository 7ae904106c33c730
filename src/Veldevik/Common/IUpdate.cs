namespace Veldevik.Common
{
    /// <summary>
    /// Marks an object whose change notifications can be held back while it is being updated.
    /// </summary>
    public interface IUpdate
    {
    }
}
