using System.Windows.Forms;
internal sealed class LauncherForm : Form { internal LauncherForm(bool launchSaved) { } }
