/*
 * Plain data types for TV settings and server replies, plus one map check and an exception that
 * carries a numeric code.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

internal sealed class TVConfig {
  public bool placement_blocked { get; set; } public bool douyin_only { get; set; } public bool enabled { get; set; } public bool all_maps { get; set; }
  public string[] maps { get; set; } public bool player_upload { get; set; } public int max_upload_mb { get; set; }
  public int max_per_map { get; set; }
  /// <summary>
  /// False whenever enabled is off; otherwise true if all_maps is set or map is listed, with null
  /// maps treated as empty, so enabled with null maps allows nothing unless all_maps.
  /// </summary>
  internal bool Allows(string map) { return enabled && (all_maps || (maps ?? new string[0]).Contains(map)); }
}
internal sealed class TVReply {
  public long inventory { get; set; } public long uid { get; set; } public string scene { get; set; }
  public long server_ms { get; set; } public TVRow[] tvs { get; set; } public TVMedia[] library { get; set; }
  public TVConfig config { get; set; }
}
internal sealed class TVPose { internal string scene; internal float[] p; internal float yaw; internal bool sync; }
/// <summary>
/// Keeps the constructor's code in Code so catch blocks can branch on it separately from the
/// message.
/// </summary>
internal sealed class TVHttpException : Exception { internal int Code; internal TVHttpException(int code, string message) : base(message) { Code = code; } }
