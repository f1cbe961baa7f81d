/*
 * Plain data shapes for TV placement requests, TV state rows and media entries. Their lowercase
 * property names are the member names JavaScriptSerializer reads and writes.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.WebSockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class TVRequest { public string instance { get; set; } public string scene { get; set; } public string op { get; set; }
    public string request_id { get; set; } public string id { get; set; } public string media { get; set; }
    public float[] p { get; set; } public float yaw { get; set; } public double position { get; set; }
    public float volume { get; set; } public ulong revision { get; set; } }
sealed class TVRow { public string id { get; set; } public long owner { get; set; } public string name { get; set; }
    public string scene { get; set; } public float[] p { get; set; } public float yaw { get; set; }
    public string media { get; set; } public double duration { get; set; } public double position { get; set; }
    public bool playing { get; set; } public float volume { get; set; } public ulong revision { get; set; } }
sealed class TVMedia { public string id { get; set; } public string name { get; set; } public long bytes { get; set; }
    public double duration { get; set; } public long owner { get; set; }
    /// <summary>
    /// Appends the duration as hours, two-digit minutes and two-digit seconds, each floored; 3,725
    /// seconds gives 1:02:05.
    /// </summary>
    public override string ToString() { return name + " · " + Math.Floor(duration / 3600).ToString("0") + ":" +
        Math.Floor((duration % 3600) / 60).ToString("00") + ":" + Math.Floor(duration % 60).ToString("00"); } }
