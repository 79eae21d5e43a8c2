using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Text;
using OldSnap.UI;

namespace OldSnap.Core;

/// <summary>进程怎么起来：管理员身份、开机自启。自启走系统任务计划（登录时触发），
/// 开了"以管理员身份运行"就用最高权限跑，开机时不用再弹 UAC。</summary>
public static class Launch
{
    /// <summary>
    /// Named per user, so accounts on one machine don't overwrite each other's task.
    /// </summary>
    static string TaskName => "OldSnap-" + Environment.UserName;

    public static bool IsAdmin { get; } = CheckAdmin();

    static bool CheckAdmin()
    {
        try { using var id = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }

    /// <summary>任务计划起来的进程优先级偏低、工作目录在 System32，这里拉回正常。</summary>
    public static void NormalizeAutostartProcess()
    {
        try { using var p = Process.GetCurrentProcess(); p.PriorityClass = ProcessPriorityClass.Normal; } catch { }
        try { Environment.CurrentDirectory = AppContext.BaseDirectory; } catch { }
    }

    /// <summary>用 runas 以管理员身份重开自己（带 --elevated）。用户拒绝了系统提示就返回 false。</summary>
    public static bool RelaunchElevated(bool autostart)
    {
        try
        {
            // runas brings up the UAC prompt; cancelling it throws Win32Exception.
            var psi = new ProcessStartInfo(Environment.ProcessPath!, autostart ? "--elevated --autostart" : "--elevated") { UseShellExecute = true, Verb = "runas" };
            return Process.Start(psi) != null;
        }
        catch (Win32Exception) { return false; }
    }

    /// <summary>按设置把自启任务写对（设置页开关之后调）。失败提示一下，不往外抛。</summary>
    public static void Apply()
    {
        var s = App.Settings;
        // Asks for the highest level only when the setting is on and this process is already
        // elevated.
        try { ConfigureAutostart(s.AutoStart, Environment.ProcessPath!, s.RunAsAdmin && IsAdmin); }
        catch (Exception ex)
        {
            ToastHost.Show(Lang.T("开机启动没设置好", "Couldn't set up run at sign-in"), ex.Message, kind: ToastKind.Warning);
        }
    }

    /// <summary>启动时（后台线程）看一眼自启任务：程序挪过地方、任务丢了或权限级别不对就重写。</summary>
    public static void RefreshOnStartup()
    {
        try
        {
            var exe = Environment.ProcessPath!;
            var want = App.Settings.RunAsAdmin;
            var (ok, xml) = SchTasks("/Query", "/TN", TaskName, "/XML");
            // Compared in escaped form because the task XML stores the path escaped, e.g. & as
            // &amp;.
            bool right = ok && xml.Contains(SecurityElement.Escape(exe), StringComparison.OrdinalIgnoreCase);
            bool high = ok && xml.Contains("HighestAvailable");
            // 没提升的进程写不了最高权限的任务，那就只管路径对不对
            if (right && (high == want || want && !IsAdmin)) return;
            ConfigureAutostart(true, exe, want && IsAdmin);
        }
        catch { }
    }

    /// <summary>开：建（或覆盖）当前用户登录时启动 exePath --autostart 的任务；关：删掉它。失败抛异常。</summary>
    public static void ConfigureAutostart(bool on, string exePath, bool elevated)
    {
        if (!on)
        {
            // Deleting a task that isn't there fails, so query first; an absent task already
            // counts as off.
            if (SchTasks("/Query", "/TN", TaskName).Ok)
                Check(SchTasks("/Delete", "/TN", TaskName, "/F"));
            return;
        }
        var user = SecurityElement.Escape(WindowsIdentity.GetCurrent().Name);
        // 电池供电也跑、不限时长、正常优先级；默认的任务会在 3 天后被停掉
        var xml = $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <Triggers><LogonTrigger><Enabled>true</Enabled><UserId>{user}</UserId></LogonTrigger></Triggers>
              <Principals><Principal id="Author"><UserId>{user}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>{(elevated ? "HighestAvailable" : "LeastPrivilege")}</RunLevel></Principal></Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
                <Priority>4</Priority>
              </Settings>
              <Actions Context="Author"><Exec><Command>{SecurityElement.Escape(exePath)}</Command><Arguments>--autostart</Arguments></Exec></Actions>
            </Task>
            """;
        // The process id in the name keeps two instances off the same temp file.
        var file = Path.Combine(Path.GetTempPath(), $"oldsnap-task-{Environment.ProcessId}.xml");
        try
        {
            // Encoding.Unicode writes UTF-16, matching the encoding the XML header declares.
            File.WriteAllText(file, xml, Encoding.Unicode);
            Check(SchTasks("/Create", "/TN", TaskName, "/XML", file, "/F"));
        }
        finally { try { File.Delete(file); } catch { } }
    }

    static void Check((bool Ok, string Output) r)
    {
        if (!r.Ok) throw new InvalidOperationException(r.Output.Trim());
    }

    static (bool Ok, string Output) SchTasks(params string[] args)
    {
        var psi = new ProcessStartInfo("schtasks.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stderr drains asynchronously while stdout is read to the end, so neither pipe can fill
        // up and stall schtasks.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Both streams are joined so Check's exception carries whatever schtasks printed.
        return (p.ExitCode == 0, output + err.Result);
    }
}
