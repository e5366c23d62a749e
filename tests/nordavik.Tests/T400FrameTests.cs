/*
 * Checks how T400 parses device frames and turns status and hardware codes into text. Each test
 * builds a fresh T400, feeds it ASCII bytes or a hex code string, and compares the parsed fields
 * or the returned text.
 */
using System.Collections.Generic;
using System.Text;
using nordavik.ANT_Protocol;
using Xunit;

namespace nordavik.Tests
{
    /// <summary>The frame rules that every reply of the device rests on.</summary>
    public class T400FrameTests
    {
        /// <summary>
        /// Converts test text into the byte list that parse_command takes, one byte per ASCII
        /// character.
        /// </summary>
        static List<byte> bytes(string text) => new List<byte>(Encoding.ASCII.GetBytes(text));

        [Fact]
        public void A_reply_gives_its_type_parameter_and_payload_after_leading_noise()
        {
            // The frame follows "\r\nxx". 'R' gives receive, "99" gives parameter 0x99, and the
            // payload is the rest before '<'.
            T400.command command = new T400().parse_command(bytes("\r\nxx@>R99,01,FF<"));
            Assert.Equal(T400.message_type.receive, command.type);
            Assert.Equal(0x99, command.parameter);
            Assert.Equal("01,FF", Encoding.ASCII.GetString(command.data.ToArray()));
        }

        [Fact]
        public void A_frame_without_address_or_end_byte_is_refused()
        {
            // A refused frame still returns a command, but with null data. The first frame lacks
            // the closing '<' and the second lacks the '>' after '@'.
            Assert.Null(new T400().parse_command(bytes("@>R07,0C")).data);
            Assert.Null(new T400().parse_command(bytes("@R07,0C<")).data);
        }

        [Fact]
        public void Status_and_hardware_codes_read_as_text()
        {
            T400 t400 = new T400();
            Assert.Equal("Device “STOPPED”", t400.parse_status_tostring("00"));
            // Code 2A yields three texts joined by " | ".
            Assert.Equal("Device “STARTED” (wakeup enabled). | Mode “SETUP_MODEM” activated | General test started", t400.parse_status_tostring("2A"));
            Assert.Equal("02 (T400 Royal Diver)", t400.parse_hardware_version("02"));
            // An unlisted code keeps its hex form, marked "(unknown)".
            Assert.Equal("07 (unknown)", t400.parse_hardware_version("07"));
        }
    }
}
