/*
 * An IOException that keeps the failed operation, the target path and a reason phrase. Its message
 * joins these with advice picked by exact match on two known reasons, or a general permissions
 * hint for any other reason.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class PathAccessError : IOException {
    internal readonly string Operation;
    internal readonly string Target;
    internal readonly string Reason;
    internal PathAccessError(string operation, string target, string reason, Exception inner) :
        base(operation + "失败：" + reason + "。\r\n路径：" + target + "\r\n" + Advice(reason), inner) {
        // HResult is copied from inner, so inner must not be null.
        Operation = operation; Target = target; Reason = reason; HResult = inner.HResult;
    }
    private static string Advice(string reason) {
        return reason == "文件正在被占用" ? "请退出该目录的游戏和其他登录器后重试。" :
            reason == "文件位置被同名文件夹占用" ? "请在游戏与更新中重新选择正确的游戏目录。不要直接删除这个文件夹。" :
            "请检查该路径的写入权限，以及 Windows 安全中心的保护历史记录。若游戏目录不可写，可将完整游戏目录复制到当前用户可写的位置，再重新选择 rf4_x64.exe。";
    }
}
