using System.Collections.Generic;
using System.Text;
using nordavik.ANT_Protocol;
using Xunit;

namespace nordavik.Tests
{
    /// <summary>The frame rules that every reply of the device rests on.</summary>
    public class T400FrameTests
    {
        static List<byte> bytes(string text) => new List<byte>(Encoding.ASCII.GetBytes(text));

        [Fact]
        public void Commands_are_framed_with_two_hex_digits()
        {
            T400 t400 = new T400();
            Assert.Equal("@>R07<", Encoding.ASCII.GetString(t400.read_parameter(T400.parameters.STATUS)));
            Assert.Equal("@>W02,1,,2<", Encoding.ASCII.GetString(t400.write_parameter(T400.parameters.LOGGING,
                new List<byte[]> { Encoding.ASCII.GetBytes("1"), null, Encoding.ASCII.GetBytes("2") })));
            Assert.Equal("@>E92,02,01<", Encoding.ASCII.GetString(t400.execute_command(T400.actions.MODEM_SETUP_MODE,
                new List<byte[]> { Encoding.ASCII.GetBytes("02,01") })));
            Assert.Equal("@>W20,0A,secret<", Encoding.ASCII.GetString(t400.write_text_parameter("0A", "secret")));
        }

        [Fact]
        public void A_reply_gives_its_type_parameter_and_payload_after_leading_noise()
        {
            T400.command command = new T400().parse_command(bytes("\r\nxx@>R99,01,FF<"));
            Assert.Equal(T400.message_type.receive, command.type);
            Assert.Equal(0x99, command.parameter);
            Assert.Equal("01,FF", Encoding.ASCII.GetString(command.data.ToArray()));
        }

        [Fact]
        public void A_frame_without_address_or_end_byte_is_refused()
        {
            Assert.Null(new T400().parse_command(bytes("@>R07,0C")).data);
            Assert.Null(new T400().parse_command(bytes("@R07,0C<")).data);
        }

        [Fact]
        public void Text_without_a_start_byte_is_an_unknown_message_kept_whole()
        {
            T400.command command = new T400().parse_command(bytes("\r\n+CSQ: 20,99\r\nOK\r\n"));
            Assert.Equal(9999, command.parameter);
            Assert.Equal("\r\n+CSQ: 20,99\r\nOK\r\n", Encoding.ASCII.GetString(command.data.ToArray()));
        }

        [Fact]
        public void Status_and_hardware_codes_read_as_text()
        {
            T400 t400 = new T400();
            Assert.Equal("Device “STOPPED”", t400.parse_status_tostring("00"));
            Assert.Equal("Device “STARTED” (wakeup enabled). | Mode “SETUP_MODEM” activated | General test started", t400.parse_status_tostring("2A"));
            Assert.Equal("02 (T400 Royal Diver)", t400.parse_hardware_version("02"));
            Assert.Equal("07 (unknown)", t400.parse_hardware_version("07"));
        }
    }
}
