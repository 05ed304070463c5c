/*
 * Removes the app in two parts: a user part in Run and an admin part, which Run calls directly or
 * obtains by relaunching the executable elevated with its own PID. Both start by ending other
 * copies and their cores. The admin part removes tasks and, for a machine-wide install, shortcuts,
 * registration and the folder. The user part restores the proxy and drops user shortcuts, update
 * files and optionally data. The running executable sits in the install folder, so the folder is
 * deleted by a separate shell process after this one exits: PowerShell for a machine install, cmd
 * with a 2 s delay otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace BrasaVel
{
    static class Uninstaller
    {
        /// <summary>
        /// Folder of the running executable; this folder is deleted at the end.
        /// </summary>
        static readonly string InstallDir = Path.GetDirectoryName(Sys.ExePath);

        /// <summary>
        /// True when running from the machine-wide program folder. It decides whether the admin
        /// steps and the PowerShell deletion apply.
        /// </summary>
        static bool Machine { get { return Install.Same(InstallDir, Install.ProgramDir); } }

        static void KillOthers(int spare = 0)
        {
            // Закрываем другие копии и их ядра xray/sing-box.
            int self = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcessesByName("CALVOTOR app").Concat(Process.GetProcessesByName("xray"))
                .Concat(Process.GetProcessesByName("sing-box")))
            {
                try
                {
                    // The current process and the user part waiting for it (spare) are skipped,
                    // since both still have to finish the uninstall.
                    if (p.Id == self || p.Id == spare)
                        continue;
                    // Ядра трогаем только из своей папки core.
                    if (!p.ProcessName.Equals("CALVOTOR app", StringComparison.OrdinalIgnoreCase))
                    {
                        string path = "";
                        // A core whose path cannot be read is left running.
                        try { path = p.MainModule.FileName; } catch { continue; }
                        // Only cores whose path contains the app's core folder are ended.
                        if (path.IndexOf("\\CALVOTOR app\\core\\", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                    }
                    p.Kill();
                    // Waits up to 3 s for exit. Every failure is ignored, and the handle is always
                    // disposed.
                    p.WaitForExit(3000);
                }
                catch { }
                finally { p.Dispose(); }
            }
        }

        // Часть удаления с правами администратора: задачи, а для машинной установки — ярлыки,
        // регистрация и папка после выхода процесса waitPid.
        public static void AdminPart(int waitPid)
        {
            KillOthers(waitPid);
            Sys.DeleteTasks();
            if (!Machine)
                return;
            Install.RemoveShortcuts();
            Install.Unregister();
            // With no PID given, PowerShell waits for the current process instead.
            if (waitPid == 0)
                waitPid = Process.GetCurrentProcess().Id;
            // PowerShell waits up to 600 s for the process running from the folder, pauses 700 ms
            // more, then deletes recursively. Single quotes in the path are doubled so it stays
            // one single-quoted literal.
            string code = "Wait-Process -Id " + waitPid + " -Timeout 600 -ErrorAction SilentlyContinue; " +
                "Start-Sleep -Milliseconds 700; Remove-Item -LiteralPath '" + InstallDir.Replace("'", "''") +
                "' -Recurse -Force -ErrorAction SilentlyContinue";
            Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"" + code + "\"")
            { CreateNoWindow = true, UseShellExecute = false });
        }

        /// <summary>
        /// Returns 1 when the user declines, and 0 otherwise, even if parts remain.
        /// </summary>
        public static int Run(bool quiet = false)
        {
            if (!quiet && MessageBox.Show("Удалить CALVOTOR app с этого компьютера?", "CALVOTOR app", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return 1;
            // Молчаливое удаление стирает и подписки с настройками.
            bool deleteData = quiet || MessageBox.Show("Удалить и ваши подписки с настройками?\n\n" +
                "«Нет» — оставить их на случай, если поставите CALVOTOR app снова.",
                "CALVOTOR app", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

            KillOthers();
            int self = Process.GetCurrentProcess().Id;
            // Админ-часть нужна для машинной установки, задач планировщика и других запущенных копий.
            bool needAdmin = Machine || Sys.TaskTarget("CALVOTOR app") != null || Sys.TaskExists("CALVOTOR app autostart")
                || Process.GetProcessesByName("CALVOTOR app").Length > 1;
            bool ran = true;
            // Without rights the executable restarts itself through UAC with this PID and waits up
            // to 60 s. A refused prompt throws and marks the admin part as not run.
            if (needAdmin && !Sys.IsAdmin())
            {
                try
                {
                    var psi = new ProcessStartInfo(Sys.ExePath, "--uninstall-admin " + self);
                    psi.UseShellExecute = true;
                    psi.Verb = "runas";
                    using (var p = Process.Start(psi))
                        p?.WaitForExit(60000);
                }
                catch { ran = false; }
            }
            else if (needAdmin)
                AdminPart(self);

            // Снимаем свой системный прокси, если он ещё стоит.
            try
            {
                var store = new Store();
                // The proxy is restored only when a port is recorded and the system proxy still
                // points at it, so a proxy changed since is kept.
                if (store.Data.ProxyOwnedPort != 0 && SysProxy.IsOurs(store.Data.ProxyOwnedPort))
                    SysProxy.Restore(store.Data.ProxyBackup);
            }
            catch { }

            Install.DropUserShortcuts(Sys.ExePath);
            Install.DropUserEntry();
            // Скачанные обновления и их папка.
            Updater.Drop();
            // Deletes the parent of the staging folder only if it is empty, since recursive delete
            // is off.
            try { Directory.Delete(Path.GetDirectoryName(Updater.StageRoot), false); } catch { }
            if (deleteData)
            {
                try { Directory.Delete(Store.Dir, true); } catch { }
            }
            // Если задача или регистрация остались — сообщаем, что удаление неполное.
            bool tasksLeft = Sys.TaskTarget("CALVOTOR app") != null || (Machine && Install.MachineRegistered());
            // Leftovers are checked after the admin part, so a refused or failed elevation shows
            // the incomplete message.
            if (!quiet)
                MessageBox.Show(tasksLeft || !ran ? "CALVOTOR app удалён не полностью: без прав администратора не снять задачу Windows «CALVOTOR app» и папку " + InstallDir + ". Запустите удаление снова и разрешите изменения."
                    : "CALVOTOR app удалён." + (deleteData ? "" : " Подписки и настройки сохранены."), "CALVOTOR app", MessageBoxButton.OK, MessageBoxImage.Information);
            // Копию вне машинной установки удаляем после выхода процесса; машинную папку снимает админ-часть.
            if (!Machine)
                Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + InstallDir + "\"")
                { CreateNoWindow = true, UseShellExecute = false });
            return 0;
        }
    }
}
