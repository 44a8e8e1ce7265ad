using System.Linq;
using App.Core;
using Xunit;

namespace FileSystemAnalyzer.Tests
{
    public class CoreModelTests
    {
        [Fact]
        public void InfoReportGivesItsItemsInOrderWithHexAndRawForms()
        {
            InfoReport report = new InfoReport();
            report.AddItem("Name", "value");
            report.AddItem("Count", 1234, false);
            report.AddItem("Flags", 0x1F, true);
            report.AddItem("Big", ulong.MaxValue, true);
            report.AddItem("Kind", "Directory", 16, true);
            report.AddItem("Mode", "File", 8, false);
            Assert.Equal(new[] { "Name", "Count", "Flags", "Big", "Kind", "Mode" }, report.GetItems().Select(i => i.GetKey()));
            Assert.Equal(new[] { "value", "1234", "0x1F", "0xFFFFFFFFFFFFFFFF", "Directory (0x10)", "File (8)" }, report.GetItems().Select(i => i.GetValue()));
        }
    }
}
