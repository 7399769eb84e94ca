/*
 * Reassembles length-prefixed text packets from a byte stream that arrives in chunks of any size.
 * AppendData copies each chunk onto the end of a fixed buffer. TryDecode is then called repeatedly
 * to take out one complete packet at a time as a UTF-8 string, moving the leftover bytes to the
 * front.
 */
using System;
using System.Text;
using UnityEngine;

namespace ET
{
    public class PacketDecoder
    {
        private const int MaxBufferSize = 10 * 1024 * 1024; // 10MB
        
        private readonly byte[] _buffer = new byte[MaxBufferSize];
        private int _dataLength = 0;
        
        public void AppendData(byte[] data, int count)
        {
            // If the chunk would overflow the 10MB buffer, this chunk and all bytes already
            // buffered are dropped, and decoding starts over from the next chunk.
            if (_dataLength + count > MaxBufferSize)
            {
                Debug.LogWarning("[PacketDecoder] Buffer 過大，清除緩衝區");
                _dataLength = 0;
                return;
            }
            
            Array.Copy(data, 0, _buffer, _dataLength, count);
            _dataLength += count;
        }
        
        public bool TryDecode(out string json)
        {
            json = null;
            
            if (_dataLength < 2)
                return false;
            
            // The header is two ASCII digits giving how many length digits follow, then those
            // digits give the payload size. Example: "0212" followed by 12 bytes gives
            // lengthOfLength 2, dataLength 12 and a packet size of 16.
            string lengthStr = Encoding.ASCII.GetString(_buffer, 0, 2);
            if (!int.TryParse(lengthStr, out int lengthOfLength) || lengthOfLength < 0)
                return false;
            
            if (_dataLength < 2 + lengthOfLength)
                return false;
            
            string dataLengthStr = Encoding.ASCII.GetString(_buffer, 2, lengthOfLength);
            if (!int.TryParse(dataLengthStr, out int dataLength) || dataLength < 0)
                return false;
            
            if (dataLength > MaxBufferSize - 2 - lengthOfLength)
                return false;
            
            int totalPacketSize = 2 + lengthOfLength + dataLength;
            // A partial packet returns false and keeps its bytes, so a later AppendData can
            // complete it.
            if (_dataLength < totalPacketSize)
                return false;
            
            json = Encoding.UTF8.GetString(_buffer, 2 + lengthOfLength, dataLength);
            
            int remaining = _dataLength - totalPacketSize;
            if (remaining > 0)
            {
                Array.Copy(_buffer, totalPacketSize, _buffer, 0, remaining);
            }
            _dataLength = remaining;
            
            return true;
        }
    }
}
