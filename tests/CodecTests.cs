/*
 * Exercises RoborockCodec on its own, with no network. Frames of both versions are encoded and
 * decoded back. Frames under another key, with one flipped bit, or read without a nonce come back
 * null. The CRC and timestamp helpers are checked against fixed values. A broadcast datagram is
 * built byte by byte and then parsed.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

// Later tests bind fixed ports, so nothing runs side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoborockTests
{
    public class CodecTests
    {
        static RoborockFrame frame(string version, string body)
        {
            // Fixed seq, random and timestamp let the round trip compare every header field, and a
            // null body gives a frame with no payload.
            return new RoborockFrame { version = version, seq = 7, random = 12345, timestamp = 1700000000, protocol = RoborockFrame.pGeneralRequest, payload = body == null ? null : Encoding.UTF8.GetBytes(body) };
        }

        static RoborockCodec codec(string key)
        {
            return new RoborockCodec(key) { connectNonce = 11111, ackNonce = 22222 };
        }

        [Theory]
        [InlineData(RoborockFrame.cL01)]
        [InlineData(RoborockFrame.cA01)]
        public void framesRoundTripBetweenTwoEndsOfOneKey(string version)
        {
            // With true, encode puts a four-byte length ahead of the frame, so decoding starts at
            // offset 4 and read32 of those bytes equals the remaining length.
            byte[] wire = codec("k1").encode(frame(version, "{\"dps\":{}}"), true);
            RoborockFrame back = codec("k1").decode(wire, 4, wire.Length - 4);
            Assert.Equal(wire.Length - 4, (int)RoborockCodec.read32(wire, 0));
            Assert.Equal(version, back.version);
            Assert.Equal(new uint[] { 7, 12345, 1700000000 }, new[] { back.seq, back.random, back.timestamp });
            Assert.Equal("{\"dps\":{}}", Encoding.UTF8.GetString(back.payload));
        }

        [Fact]
        public void headerOnlyFrameKeepsItsProtocol()
        {
            RoborockFrame hello = frame(RoborockFrame.cL01, null);
            hello.protocol = RoborockFrame.pHelloRequest;
            byte[] wire = codec("k1").encode(hello, false);
            // With false there is no length prefix, so these 21 bytes are the whole header-only
            // frame.
            Assert.Equal(21, wire.Length);
            // With no payload nothing here depends on the key, so a codec built with another key
            // still reads the protocol.
            RoborockFrame back = codec("other").decode(wire, 0, wire.Length);
            Assert.Equal(RoborockFrame.pHelloRequest, back.protocol);
            Assert.Null(back.payload);
        }

        [Fact]
        public void damagedOrForeignFramesAreRefused()
        {
            byte[] wire = codec("k1").encode(frame(RoborockFrame.cL01, "{\"a\":1}"), false);
            // Another key, and then a single bit flipped at offset 20, each make decode return
            // null.
            Assert.Null(codec("k2").decode(wire, 0, wire.Length));
            wire[20] ^= 1;
            Assert.Null(codec("k1").decode(wire, 0, wire.Length));
            byte[] a01 = codec("k1").encode(frame(RoborockFrame.cA01, "{\"a\":1}"), false);
            // A codec that has only connectNonce set cannot read an A01 frame made by one that has
            // both nonces.
            Assert.Null(new RoborockCodec("k1") { connectNonce = 11111 }.decode(a01, 0, a01.Length));
        }

        [Fact]
        public void crcAndTimestampFollowTheirRules()
        {
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            // 0xCBF43926 is the standard CRC-32 check value for the ASCII digits 1 to 9.
            Assert.Equal(0xCBF43926u, RoborockCodec.crc32(check, 0, check.Length));
            // The expected text holds the eight digits of 12345678 in another order, and zero
            // gives eight zeros.
            Assert.Equal("67482315", RoborockCodec.encodeTimestamp(12345678));
            Assert.Equal("00000000", RoborockCodec.encodeTimestamp(0));
        }

        [Fact]
        public void a01BroadcastNamesTheVacuumAndItsAddress()
        {
            byte[] head = Encoding.ASCII.GetBytes("A01").Concat(new byte[] { 1, 2, 3, 4, 5, 6 }).ToArray();
            byte[] key = SHA256.HashData(Encoding.ASCII.GetBytes("<broadcast-key>"));
            // The datagram has a nine-byte head, a body sealed with an IV from the first 12 bytes
            // of the head's SHA-256, a two-byte length with the high byte first, and be32 of the
            // CRC-32 over all bytes before it.
            byte[] iv = SHA256.HashData(head).Take(12).ToArray();
            byte[] body = SOLNOTECAesGcm.encrypt(key, iv, Encoding.UTF8.GetBytes("{\"duid\":\"d1\",\"ip\":\"127.0.0.9\"}"), null);
            byte[] data = head.Concat(new[] { (byte)(body.Length >> 8), (byte)body.Length }).Concat(body).ToArray();
            data = data.Concat(RoborockCodec.be32(RoborockCodec.crc32(data, 0, data.Length))).ToArray();

            RoborockBroadcast found = RoborockCodec.decodeBroadcast(data);
            Assert.Equal("d1", found.duid);
            Assert.Equal("127.0.0.9", found.ip);
            // Offset 12 falls inside the sealed body, past the nine head bytes and the two length
            // bytes, so the datagram no longer matches and decodeBroadcast returns null.
            data[12] ^= 1;
            Assert.Null(RoborockCodec.decodeBroadcast(data));
        }
    }
}
