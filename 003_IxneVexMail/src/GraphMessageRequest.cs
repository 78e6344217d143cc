internal class GraphMessageRequest
{
  public static string BuildMoveBody(string destinationId)
  {
    return string.Format("{{\"destinationId\": \"{0}\"}}", (object) destinationId);
  }

  public static string BuildCopyBody(string destinationId)
  {
    // Move and copy both take only destinationId, so they share one body.
    return GraphMessageRequest.BuildMoveBody(destinationId);
  }

  internal static string BuildReadFlagBody(bool isRead)
  {
    // Writes lowercase JSON literals, because bool.ToString would give "True", which is not valid
    // JSON.
    return string.Format("{{\"isRead\": {0}}}", (object) (isRead ? "true" : "false"));
  }
}
