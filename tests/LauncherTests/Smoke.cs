using System;
using System.Windows.Forms;
using Xunit;

namespace SolbeFen.Tests
{
    public class Smoke
    {
        [Fact]
        public void Opens()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", "/tmp/xdgtest");
            var f = new LauncherForm(new string[0]);
            Assert.Equal("/tmp/xdgtest", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            Assert.True(System.IO.File.Exists("/tmp/xdgtest/BBDirtTown/launcher.log"));
            Console.WriteLine(System.Threading.SynchronizationContext.Current);
            Console.WriteLine(AppDomain.CurrentDomain.BaseDirectory + " " + Application.ExecutablePath);
        }
    }
}
