/*
 * Tests the Locker's mutual exclusion and the Serializer's round trip. The Locker tests hold a
 * lock and check three things: a second Lock or LockAsync stays pending until the first handle is
 * disposed, a repeated Dispose of a handle already released frees nothing, and a cancelled wait
 * throws without taking a turn. The Serializer test sends awkward text through both the string and
 * the stream forms.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Api.Client;
using ElectronService.Common;
using Xunit;

namespace Tests
{
    public class LockerTests
    {
        [Fact]
        public async Task LockLetsASecondHolderInOnlyOnceTheFirstIsDisposed()
        {
            var locker = new Locker();
            IDisposable first = locker.Lock();
            Task<IDisposable> second = Task.Run(() => locker.Lock());

            // The delay gives the second Lock time to run; if its task had completed here, it
            // would have got in while the first handle was held.
            await Task.Delay(100);
            Assert.False(second.IsCompleted);
            first.Dispose();
            (await second.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
        }

        [Fact]
        public void DisposingOneHandleTwiceLetsNoSecondHolderIn()
        {
            var locker = new Locker();
            IDisposable first = locker.Lock();
            first.Dispose();
            IDisposable second = locker.Lock();
            // By now the second handle holds the lock, so this repeated Dispose must not free it;
            // the pending LockAsync below proves that it did not.
            first.Dispose();

            Assert.False(locker.LockAsync(CancellationToken.None).IsCompleted);
        }

        [Fact]
        public async Task CancelledLockAsyncThrowsAndHoldsNothing()
        {
            var locker = new Locker();
            IDisposable first = await locker.LockAsync(CancellationToken.None);
            using var cancellation = new CancellationTokenSource();
            Task<IDisposable> cancelled = locker.LockAsync(cancellation.Token);
            // This waiter queues behind the cancelled one; it must still wait after the
            // cancellation and get in only once the first handle is disposed, which shows the
            // cancelled waiter kept no claim.
            Task<IDisposable> next = locker.LockAsync(CancellationToken.None);

            Assert.False(cancelled.IsCompleted);
            cancellation.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
            Assert.False(next.IsCompleted);
            first.Dispose();
            await next.WaitAsync(TimeSpan.FromSeconds(5));
        }
    }

    public class SerializerTests
    {
        [Fact]
        public void TextComesBackEqualThroughStringAndStreamForms()
        {
            // Mixes accented letters, CJK characters, an emoji that needs a surrogate pair, a
            // quote, a backslash and a newline, each of which JSON must escape or encode
            // correctly.
            var info = new DeviceInfo { Model = "Ünïcödé \"quoted\" 漢字 😀 \\ \n" };

            string json = Serializer.Serialize(info);
            Assert.DoesNotContain("__type", json);
            Assert.Equal(info.Model, Serializer.Deserialize<DeviceInfo>(json).Model);

            using var stream = new MemoryStream();
            Serializer.Serialize(stream, info);
            // Rewinds the stream so that deserializing reads from the start of what was written.
            stream.Position = 0;
            Assert.Equal(info.Model, Serializer.Deserialize<DeviceInfo>(stream).Model);
        }
    }
}
