/*
 * Checks SydaTia logging to a yyMMdd.txt file in the given folder: the line layout, when buffered
 * lines reach the file, what RaiseMsg reports, and where the default folder is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using Log = SydaTia.SydaTia;

namespace Tests
{
    public class SydaTiaTests
    {
        [Fact]
        public void AddWritesTypedLinesToTheDayFileAndFlushesByItsRules()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var file = Path.Combine(dir, DateTime.Now.ToString("yyMMdd") + ".txt");
            var log = new Log(dir);
            var raised = new List<string>();
            log.RaiseMsg += (time, gubun, msg) => raised.Add(gubun + ":" + msg);

            // The first short line stays in the buffer and the file does not exist yet; after the
            // second Add both lines are in the file and the buffer is empty.
            log.Add("short");
            Assert.False(File.Exists(file));
            Assert.EndsWith("\tshort" + Environment.NewLine, log.GetBuffer());
            log.Add(Log.ETYPE.VISION, "second line");
            Assert.Equal(2, File.ReadAllLines(file).Length);
            Assert.Equal("", log.GetBuffer());
            log.Add(Log.ETYPE.ERROR, "boom");
            Assert.Equal(3, File.ReadAllLines(file).Length);
            // A custom type name is written to the file, but RaiseMsg reports it as NORMAL.
            log.Add("custom", "by autof", true);

            var lines = File.ReadAllLines(file);
            Assert.Equal(4, lines.Length);
            // Line layout: yy-MM-dd HH:mm:ss.fff, a tab, the type padded to 20 characters (NORMAL
            // plus 14 spaces), a tab, then the message.
            Assert.Matches(@"^\d\d-\d\d-\d\d \d\d:\d\d:\d\d\.\d\d\d\tNORMAL {14}\tshort$", lines[0]);
            Assert.StartsWith(DateTime.Now.ToString("yy-MM-dd"), lines[1]);
            Assert.EndsWith("\tVISION              \tsecond line", lines[1]);
            Assert.EndsWith("\tERROR               \tboom", lines[2]);
            Assert.EndsWith("\tcustom              \tby autof", lines[3]);
            Assert.Equal(new[] { "NORMAL:short", "VISION:second line", "ERROR:boom", "NORMAL:by autof" }, raised);
            Assert.Equal(File.ReadAllText(file), log.ToString());
        }

        [Fact]
        public void WithNoFolderTheLogGoesBesideTheProgram()
        {
            var log = new Log();
            var beside = Path.GetDirectoryName(typeof(Log).Assembly.Location);

            // The backslash makes this expected path Windows-style.
            Assert.Equal(beside + "\\log", log.BaseDirectory);
            Assert.True(Directory.Exists(Path.Combine(beside, "log")));
        }
    }
}
