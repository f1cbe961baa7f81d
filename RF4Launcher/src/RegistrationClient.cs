using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Polls the registration endpoint about once a minute while the game process runs. Each good reply
/// overwrites registration.txt in the presence directory, and each failure writes its message to
/// registration-error.txt instead.
/// </summary>
sealed class RegistrationClient{
readonly GameLaunch game; readonly string token;
public RegistrationClient(GameLaunch launch,string session){game=launch;token=session;}
public async Task Run(){while(!game.Process.HasExited){try{var v=Program.Object(await Api.Request("/launcher/api/registration","GET",null,token,null,false));
long uid=Convert.ToInt64(v["uid"]),created=Convert.ToInt64(v["createdAt"]),now=Convert.ToInt64(v["serverNow"]);
// Rejects a reply unless uid and creation time are positive, creation is not after server time,
// and server time stays under the fixed upper bound.
if(uid<=0||created<=0||created>now||now>253402300799L)throw new InvalidDataException("账号注册时间异常");
// Writes one space-separated line, for example uid 42, created 100 and now 200 give "42 100
// 200\n".
Program.Save(Path.Combine(game.PresenceDirectory,"registration.txt"),uid.ToString()+" "+created.ToString()+" "+now.ToString()+"\n");}
catch(Exception error){Program.Save(Path.Combine(game.PresenceDirectory,"registration-error.txt"),error.Message);}
// Waits in one-second steps so a game exit ends the loop within about a second.
for(int i=0;i<60&&!game.Process.HasExited;i++)await Task.Delay(1000);}}}

sealed class PondScheduleReply{public string scene{get;set;}public bool return_to_lake{get;set;}}
sealed class PondScheduleClient{
readonly GameLaunch game; readonly string token; readonly Func<string> scene;
public PondScheduleClient(GameLaunch g,string t,Func<string> currentScene){game=g;token=t;scene=currentScene;}
/// <summary>
/// Throws unless the reply reports scene "level_ban". It returns "level_ban level_001_lake\n" only
/// when the current scene is also level_ban and return_to_lake is true, and otherwise returns an
/// empty string.
/// </summary>
internal static string Directive(PondScheduleReply reply,string current){
if(reply==null||reply.scene!="level_ban")throw new InvalidDataException("池塘状态格式错误");
return current=="level_ban"&&reply.return_to_lake?"level_ban level_001_lake\n":"";}
async Task RunPenalty(){
string path=Path.Combine(game.PresenceDirectory,"pond-return.txt");
// Checks the scene again after the awaited request, so nothing is saved if the scene changed while
// the request was running.
while(!game.Process.HasExited){try{if(scene()=="level_ban"){PondScheduleReply reply=Program.Json.Deserialize<PondScheduleReply>(await Api.Request("/launcher/api/pond-status","GET",null,token,null,false));if(scene()=="level_ban")Program.Save(path,Directive(reply,"level_ban"));}}
catch(Exception error){Program.Save(Path.Combine(game.PresenceDirectory,"pond-schedule-error.txt"),error.Message);}await Task.Delay(1000);}}
public Task Run(){return RunPenalty();}}

sealed class RepairFile{public string path{get;set;} public string sha1{get;set;} public string sha256{get;set;} public string resource{get;set;} public long size{get;set;} public string downloadHash{get;set;} public long downloadSize{get;set;}}
sealed class RepairManifest{public string version{get;set;} public RepairFile[] files{get;set;}}
sealed class RepairSourceNeeded:IOException {public RepairSourceNeeded():base("游戏资源版本不同，需要选择 4.0.25034 完整安装包（rf4_25034_win64.7z），随后自动修复。"){}}
sealed class RepairMove{public string path; public bool existed; public bool directory;}
sealed class RepairJournal{public string state; public List<RepairMove> moves=new List<RepairMove>();}
