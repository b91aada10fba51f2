// Stand-in for the members of Windows.Foundation and Windows.Storage.Streams that the SDK calls:
// WinRT is not available on this machine.
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// Only Length is declared, and only with a getter; WinRT's IBuffer has a settable Length and
    /// also a Capacity.
    /// </summary>
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length
        {
            get { return (uint)Bytes.Length; }
        }
    }

    public class DataReader : IDisposable
    {
        private readonly byte[] bytes;
        private int position = 0;

        private DataReader(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            // Only buffers made by this stub's DataWriter work here: any other IBuffer throws
            // InvalidCastException, whereas WinRT's FromBuffer accepts any IBuffer.
            return new DataReader(((ByteBuffer)buffer).Bytes);
        }

        public uint UnconsumedBufferLength
        {
            get { return (uint)(bytes.Length - position); }
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }

        public void Dispose()
        {
        }
    }

    public class DataWriter
    {
        private readonly List<byte> bytes = new List<byte>();

        public void WriteBytes(byte[] value)
        {
            bytes.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            IBuffer buffer = new ByteBuffer(bytes.ToArray());
            bytes.Clear();
            return buffer;
        }
    }
}

namespace BluetoothLEStandIn
{
    /// <summary>
    /// A thread of its own that raises a source's events one after another, in order, as WinRT
    /// raises them away from the caller's thread.
    /// </summary>
    internal class EventThread
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        internal EventThread()
        {
            Thread thread = new Thread(() =>
            {
                foreach (Action action in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Event handler failed: " + e);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        internal void Raise(Action action)
        {
            queue.Add(action);
        }
    }
}
