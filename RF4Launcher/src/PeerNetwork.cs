/*
 * Plain data classes whose lower-case property names mirror serialized field names; PeerNetReply
 * groups a uid, a cursor, receipt events and two target arrays, and each receipt links source and
 * target ids with a PeerNetFish.
 */
using System; using System.Collections.Generic;
using System.Threading; using System.Threading.Tasks; using System.IO;
sealed class PeerNetTarget { public long source { get; set; } public string rod { get; set; } public string guid { get; set; } public string name { get; set; } public long weight_g { get; set; } }
sealed class PeerNetFish { public string echo_guid { get; set; } public string name_zh { get; set; } }
sealed class PeerNetReceipt { public long id { get; set; } public long source { get; set; } public long target { get; set; } public PeerNetFish fish { get; set; } }
sealed class PeerNetReply { public long uid { get; set; } public long cursor { get; set; } public PeerNetReceipt[] events { get; set; } public PeerNetTarget[] targets { get; set; } public PeerNetTarget[] own { get; set; } }
