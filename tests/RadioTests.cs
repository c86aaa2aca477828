/*
 * Calls Radio's checking, encoding and conversion methods directly, with no port, for both models:
 * status strings, the JST short wire form, and bandwidth, passband and meter replies.
 */
using System;
using System.IO;
using Xunit;

namespace Nrd545
{
    /// <summary>
    /// The rules of the radio protocol that the jobs rest on.
    /// </summary>
    public class RadioTests
    {
        [Fact]
        public void StatusStringsAreCheckedForEachModel()
        {
            Radio nrd = new Radio(), jst = new Radio(true);
            Assert.True(nrd.Valid("0040001008000050"));
            Assert.False(nrd.Valid("0040001008000256"));
            Assert.False(nrd.Valid("0040000099999050"));
            Assert.True(jst.Valid("1130007050000000"));
            Assert.False(jst.Valid("1130007050001000"));
            Assert.False(jst.Valid("1130054000000000"));
        }

        [Fact]
        public void JstCommandsTakeTheShortWireForm()
        {
            Radio jst = new Radio(true);
            // The shortened F command must end in a 0 digit: F0007050000 encodes, but F0007050001
            // throws ArgumentException.
            Assert.Equal("F07050000A", jst.Wire("F0007050000"));
            Assert.Equal("K001113070500000", jst.Wire("K0011130007050000000"));
            Assert.Throws<ArgumentException>(() => jst.Wire("F0007050001"));
        }

        [Fact]
        public void RepliesConvertToHzAndDecibels()
        {
            // Three digits count tens of hertz and four digits count hertz, so both give 2400;
            // W2405 gives -1 instead of throwing.
            Assert.Equal(2400, Radio.NrdBandwidthHz("W240"));
            Assert.Equal(2400, Radio.NrdBandwidthHz("W2400"));
            Assert.Equal(-1, Radio.NrdBandwidthHz("W2405"));
            // -125 gives -1250 Hz, while +2560 throws InvalidDataException.
            Assert.Equal(-1250, Radio.NrdPassbandHz("-125"));
            Assert.Throws<InvalidDataException>(() => Radio.NrdPassbandHz("+2560"));
            // Raw 87 is S9, and 97, ten units higher, is 5 dB over S9.
            Assert.Equal("S0", Radio.NrdMeterText(0));
            Assert.Equal("S9", Radio.NrdMeterText(87));
            Assert.Equal("S9 +5 dB", Radio.NrdMeterText(97));
            // JST meter replies after M3 give the level, 12 here; 41 is past the 0 to 40 range and
            // throws.
            Assert.Equal(12, new Radio(true).ParseMeter("M312"));
            Assert.Throws<InvalidDataException>(() => new Radio(true).ParseMeter("M341"));
        }
    }
}
