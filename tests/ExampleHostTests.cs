/*
 * Builds a temporary game folder from the example project's build output and runs the example host
 * on it as a child dotnet process. It drives the host with text commands on standard input and
 * checks that the printed tooltip carries the syringe's stack line and a per-survivor tier line.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BetterQueue.Tests
{
    public class ExampleHostTests
    {
        [Fact]
        public void ExampleHostShowsLookingGlassAndQualityOfRoR2TextInTheTooltip()
        {
            string here = AppContext.BaseDirectory.TrimEnd('/', '\\');
            // The build configuration is the parent folder's name: for .../bin/Debug/net10.0 it is
            // Debug, and four levels up from the output folder is the folder that holds the
            // example project.
            string config = Path.GetFileName(Path.GetDirectoryName(here));
            string example = Path.GetFullPath(Path.Combine(here, "../../../../example/bin", config, "net10.0"));
            string game = Path.Combine(Path.GetTempPath(), "bq-host-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(game, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(Path.Combine(example, "game/BepInEx/plugins/BetterQueue.dll"), Path.Combine(plugins, "BetterQueue.dll"));
            foreach (var mod in Directory.GetFiles(Path.Combine(example, "optional-plugins"), "*.dll"))
                File.Copy(mod, Path.Combine(plugins, Path.GetFileName(mod)));
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(example, "Example.dll"));
            start.ArgumentList.Add(game);
            // XDG_DATA_HOME points inside the temporary folder, so the host's local data stays
            // there.
            start.Environment["XDG_DATA_HOME"] = Path.Combine(game, "local");
            using var host = Process.Start(start);
            host.StandardInput.Write("click Queue\nhover Soldier's Syringe in Item library\nshow\nquit\n");
            host.StandardInput.Close();
            // Output is read to the end before waiting, so the host cannot block on a full output
            // pipe.
            string output = host.StandardOutput.ReadToEnd();
            Assert.True(host.WaitForExit(60000));
            Assert.Contains("Tooltip: Soldier's Syringe", output);
            Assert.Contains("attack speed</style> by <style=cIsDamage>15%</style>.\n  <style=cStack>Stack: 0 (next: 1)</style>", output);
            Assert.Contains("<color=#9FD4FF>CommandoBody: Tier1 item</color>", output);
            Assert.Equal(0, host.ExitCode);
            Directory.Delete(game, true);
        }
    }
}
