using System.IO;
using NUnit.Framework;

namespace MapPosView.Tests
{
    public class StartTests
    {
        [Test]
        public void StandaloneStartLoadsBothPagesAndLogsNoPoints()
        {
            using (var app = new AppRun().Start())
            {
                string log = Path.Combine(app.Dir, "MapViewPosLog.txt");
                Assert.That(app.WaitFor(() => app.Output.Split('\n').Length > 2 && File.Exists(log)), app.Output);
                // One "complete" for index.html, one for the local map page.
                Assert.That(app.Output.Replace("\r", "").Split('\n'), Has.Exactly(2).EqualTo("complete"));
                StringAssert.Contains("直前に実行された位置情報ログ", File.ReadAllText(log));
                StringAssert.DoesNotContain("<LaLoInfo>", File.ReadAllText(log));
            }
        }
    }
}
