namespace QuaraNo.Cms.FileStorage.Api.Exceptions
{
    /// <summary>
    /// Thrown when a folder id is not in the folder tree.
    /// </summary>
    public class NodeNotFoundException : Exception
    {
    }
}
