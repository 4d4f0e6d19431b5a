using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Wiper.Tests
{
    public class PatternTests
    {
        [Fact]
        public void PatternsTypedInTheWindowAreAddedChangedRemovedAndKeptInPatternsXml()
        {
            using (new Machine())
            {
                try
                {
                    using (var form = new MainForm())
                    {
                        foreach (var text in new[] { "DE-AD BE EF", "00" })
                        {
                            form.PatternBox.Text = text;
                            form.AddPattern();
                        }
                        // After the two adds the list is "DE-AD BE EF", "00"; changing index 1 to
                        // "ff 11" and removing index 0 must leave only "FF 11", upper-cased.
                        form.Patterns.SelectedIndex = 1;
                        form.PatternBox.Text = "ff 11";
                        form.ChangePattern();
                        form.Patterns.SelectedIndex = 0;
                        form.RemovePattern();
                        Assert.Equal(new[] { "FF 11" }, form.Patterns.Items.Cast<string>());

                        // Snapshot after the valid edits: each bad text (odd digit count, non-hex
                        // digit, empty) must show a message on add and leave this file unchanged
                        // whether tried as an add or a change.
                        string xml = File.ReadAllText("patterns.xml");
                        foreach (var bad in new[] { "ABC", "0G", "" })
                        {
                            form.PatternBox.Text = bad;
                            form.AddPattern();
                            Assert.NotEqual("", form.PatternMessage.Text);
                            form.Patterns.SelectedIndex = 0;
                            form.ChangePattern();
                        }
                        Assert.Equal(xml, File.ReadAllText("patterns.xml"));
                        Assert.Equal(new[] { "FF 11" }, form.Patterns.Items.Cast<string>());
                    }

                    // loadMarkers reads patterns.xml back into the static list, so the saved
                    // marker must round-trip to the bytes FF 11.
                    bsmarkers.loadMarkers();
                    Assert.Equal(new[] { new byte[] { 0xFF, 0x11 } }, bsmarkers.bsmarkerslist);
                    Assert.Equal(new[] { "/xE=" }, XDocument.Load("patterns.xml").Root.Elements("marker").Select(m => m.Value));
                }
                finally
                {
                    // bsmarkerslist is static and shared by every test, so it is emptied even when
                    // an assertion throws.
                    bsmarkers.bsmarkerslist.Clear();
                }
            }
        }

        [Fact]
        public void TheHexConvertersDropRejectOrRefuseAnOddDigitAndStripDashesAndSpaces()
        {
            // "A-BC" becomes "ABC" once the dash is stripped; FromHex must drop the odd last digit
            // and give only 0xAB, while the other two converters throw or return null.
            Assert.Equal(new byte[] { 0xAB }, converters.FromHex("A-BC"));
            Assert.Throws<ArgumentException>(() => converters.ConvertHexStringToByteArray("0A-1"));
            Assert.Null(converters.HexStringToByteArray("0A 1"));

            Assert.Equal(new byte[] { 0x0A, 0x1B }, converters.ConvertHexStringToByteArray("0a-1B"));
            Assert.Equal(new byte[] { 0x0A, 0x1B, 0x2C }, converters.HexStringToByteArray("0A-1B 2c"));
            // An even-length string with a non-hex digit throws instead of returning null as the
            // odd-length case does.
            Assert.Throws<FormatException>(() => converters.HexStringToByteArray("0G"));
        }
    }
}
