/*
 * Checks the application's start-up state and its handling of external links through a shared
 * ProgramFixture, which the "program" collection lets all these tests use; they read its recorded
 * server requests, start title, open forms, data folder and the browser's executed scripts.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GaldaVex.Tests
{
    [Collection("program")]
    public class ProgramTests
    {
        private readonly ProgramFixture program;

        public ProgramTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void StartShowsTheStorePageAfterTheSplashAndChecksForUpdatesDaily()
        {
            Assert.True(program.Server.Asked("http://www.quatarex.com/"));
            Assert.Equal("秒秒学商城", program.StartTitle);
            Assert.Empty(Application.OpenForms.OfType<SplashForm>());
            // A chkver file in the data folder is taken as the sign that the daily update check
            // ran.
            Assert.True(File.Exists(Path.Combine(program.DataPath, "GaldaVex", "chkver")));
        }

        [Fact]
        public void LinkFromOutsideOpensInThePage()
        {
            var scripts = program.Browser.GetMainFrame().ExecutedScripts;
            Assert.Contains("XXT_openFromExternal('7','p')", ProgramFixture.Wait(() => scripts.FirstOrDefault(s => s.Contains("XXT_openFromExternal"))));
            // Main is a control, so ProcessWeblink runs through Invoke on the thread that owns it.
            program.Main.Invoke(new Action(() => program.Main.ProcessWeblink("8|it's")));
            // The link "8|it's" is split at the bar into the two script arguments, and its
            // apostrophe is escaped as \' inside the quoted argument.
            Assert.Contains(@"XXT_openFromExternal('8','it\'s')", ProgramFixture.Wait(() => program.Browser.GetMainFrame().ExecutedScripts.FirstOrDefault(s => s.Contains("'8'"))));
        }
    }
}
