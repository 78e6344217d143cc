/// <summary>
/// Builds JSON request bodies for creating a folder, marked not hidden, or for renaming one by
/// displayName.
/// </summary>
internal class GraphFolderRequest
{
  public static string BuildCreateFolderBody(string displayName)
  {
    return string.Format("{{\"displayName\": \"{0}\", \"isHidden\": false}}", (object) displayName);
  }

  public static string BuildRenameFolderBody(string displayName)
  {
    return string.Format("{{\"displayName\": \"{0}\"}}", (object) displayName);
  }
}
