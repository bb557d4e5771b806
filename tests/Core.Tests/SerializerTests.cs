using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Lantedor.Diagnostics.Logging.Core;
using Lantedor.Serialization;
using Lantedor.Serialization.Memory;
using Xunit;

namespace Core.Tests
{
    public enum NodeKind
    {
        Leaf,
        Branch = 7
    }

    [DataContract(IsReference = true)]
    public class Node
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public NodeKind Kind { get; set; }
        [DataMember] public Node Parent { get; set; }
        [DataMember] public List<Node> Children { get; set; }
        [DataMember] public Dictionary<string, int> Counts { get; set; }
        [DataMember] public DateTime When { get; set; }
        [DataMember] public double[] Values { get; set; }
        [DataMember] public object Tag { get; set; }
    }

    public class SerializerTests
    {
        private static T RoundTrip<T>(T graph)
        {
            var serializer = new BinarySerializer();
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, graph);
                stream.Position = 0;
                return serializer.Deserialize<T>(stream);
            }
        }

        [Fact]
        public void ObjectGraphRoundTripsWithSharedReferencesAndCycles()
        {
            var root = new Node { Name = "root", Kind = NodeKind.Branch, Children = new List<Node>(), Counts = new Dictionary<string, int> { { "a", 1 }, { "b", 2 } }, When = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc), Values = new[] { 1.5, -2.25 } };
            var child = new Node { Name = "child", Parent = root, Tag = "text" };
            root.Children.Add(child);
            root.Children.Add(child);
            root.Tag = child;

            var copy = RoundTrip(root);

            Assert.Equal("root", copy.Name);
            Assert.Equal(NodeKind.Branch, copy.Kind);
            Assert.Equal(root.When, copy.When);
            Assert.Equal(DateTimeKind.Utc, copy.When.Kind);
            Assert.Equal(new[] { 1.5, -2.25 }, copy.Values);
            Assert.Equal(2, copy.Counts["b"]);
            Assert.Equal(2, copy.Children.Count);
            Assert.Same(copy.Children[0], copy.Children[1]);
            Assert.Same(copy, copy.Children[0].Parent);
            Assert.Same(copy.Children[0], copy.Tag);
            Assert.Equal("text", copy.Children[0].Tag);
            Assert.Null(copy.Children[0].Children);
        }

        [Fact]
        public void ExceptionTravelsAsRemoteException()
        {
            var copy = RoundTrip<Exception>(RemoteException.ToRemoteException(new InvalidOperationException("bad", new ArgumentException("inner"))));

            var remote = Assert.IsType<RemoteException>(copy);
            Assert.Equal("bad", remote.Message);
            Assert.Equal(typeof(InvalidOperationException), (Type)remote.OriginalExceptionType);
            Assert.Equal("inner", remote.InnerException.Message);
        }

        [Fact]
        public void GraphWrittenToForwardOnlyStreamIsComplete()
        {
            var serializer = new BinarySerializer();
            using (var buffer = new MemoryStream())
            {
                serializer.Serialize(new ForwardOnlyStream(buffer), new Node { Name = "piped" });
                buffer.Position = 0;

                Assert.Equal("piped", serializer.Deserialize<Node>(buffer).Name);
            }
        }

        private sealed class ForwardOnlyStream : Stream
        {
            private readonly Stream m_inner;
            public ForwardOnlyStream(Stream inner) { m_inner = inner; }
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => m_inner.Write(buffer, offset, count);
        }

        [Fact]
        public void SerializedBytesReadBackAndReleasedGiveTheirChunksBackToThePool()
        {
            var data = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            var loggerName = "Lantedor.Serialization.Memory.PooledBufferManager#" + LogManager.Instance.GetExistingInstanceLogger(PooledBufferManager.Default).Name;
            using (var listener = new LogListener())
            {
                // The last "Returned=" of the status is the normal pool, the one the streams use.
                long Returned() => long.Parse(Regex.Matches((string)listener.InvokeDebugMethod(loggerName, "PooledBufferManager_PrintStatus", false), @"Returned=(\d+)").Cast<Match>().Last().Groups[1].Value);
                // The original is released here, not by its finalizer in the middle of the count.
                SerializedBytes bytes;
                using (var original = SerializedBytes.CreateFromBytes(data))
                {
                    bytes = RoundTrip(original);
                }
                GC.Collect();
                GC.WaitForPendingFinalizers();
                var before = Returned();

                var copy = bytes.DeserializeDataAndRelease(stream => new BinaryReader(stream).ReadBytes(6000));

                Assert.Equal(data, copy);
                Assert.Equal(before + 2, Returned());
            }
        }

        [Fact]
        public void SliceStaysInsideItsBuffer()
        {
            var buffer = new PooledBuffer(new byte[16], 4, 8);

            Assert.Throws<ArgumentOutOfRangeException>(() => buffer.CreateSlice(2, 8));
            Assert.Same(buffer, buffer.CreateSlice(0, 8));
        }

        [Fact]
        public void TypeWithoutContractIsRefused()
        {
            Assert.Throws<SerializationFailedException>(() => RoundTrip<object>(new Uri("http://localhost/")));
        }
    }
}
