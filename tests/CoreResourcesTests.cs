/*
 * Exercises the shared helper layer piece by piece: CRC checksums, saving and loading XML through
 * a temporary file, the static Mediator's token-keyed callbacks, the ContextService dispatcher and
 * BindableBase change notification. Mediator state is static and shared by every test, so each
 * Mediator test registers under a fresh Guid token to keep its callbacks apart from the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using CoreResources.MVVM;
using CoreResources.Services;
using Xunit;

namespace DeviceUpdater.Tests
{
    public class CoreResourcesTests
    {
        [Fact]
        public void Crc32AndCrc16MatchTheirCheckValuesAndGiveZeroForNullOrEmpty()
        {
            var crc = new CRCService();
            var check = Encoding.ASCII.GetBytes("123456789");

            // 0xCBF43926 is the standard CRC-32 check value for the ASCII bytes "123456789". Null
            // and empty input both return 0 rather than throwing.
            Assert.Equal(0xCBF43926u, crc.ComputeCRC32(check));
            Assert.Equal(0x906E, crc.ComputeCRC16(check));
            Assert.Equal(0u, crc.ComputeCRC32(null));
            Assert.Equal(0u, crc.ComputeCRC32(new byte[0]));
            Assert.Equal(0, crc.ComputeCRC16(null));
            Assert.Equal(0, crc.ComputeCRC16(new byte[0]));
        }

        /// <summary>
        /// Public, with settable properties, so the serializer can write it and rebuild it; the
        /// List&lt;int&gt; checks that a collection survives the round trip as well as a plain
        /// string.
        /// </summary>
        public class Settings
        {
            public string Name { get; set; }
            public List<int> Values { get; set; }
        }

        [Fact]
        public void XmlToolsLoadsWhatItSaved()
        {
            // GetTempFileName already creates an empty file, so Serialize writes over an existing
            // path; the finally block deletes it even when an assertion fails.
            var path = Path.GetTempFileName();
            try
            {
                XmlTools.Serialize(new Settings { Name = "reader", Values = new List<int> { 1, 2 } }, path);
                XmlTools.DeserializeFromXml(out Settings loaded, path);

                Assert.Equal("reader", loaded.Name);
                Assert.Equal(new[] { 1, 2 }, loaded.Values);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Collects every Mediator delivery; xUnit builds a new instance for each test, so the list
        /// starts empty every time.
        /// </summary>
        private readonly List<object> received = new List<object>();

        private void Receive(object args) => received.Add(args);

        [Fact]
        public void MediatorDeliversOncePerRegistrationAndStopsAfterUnregister()
        {
            var token = Guid.NewGuid().ToString();
            // The same handler is registered twice but yields one delivery of 1, so a duplicate
            // registration does not double calls. The later notifications check that Unregister
            // removes the handler and that an unrelated token reaches nobody here.
            Mediator.Register(token, Receive);
            Mediator.Register(token, Receive);

            Mediator.NotifyColleagues(token, 1);
            Mediator.Unregister(token, Receive);
            Mediator.NotifyColleagues(token, 2);
            Mediator.NotifyColleagues(Guid.NewGuid().ToString(), 3);

            Assert.Equal(new object[] { 1 }, received);
        }

        [Fact]
        public void MediatorPostsThroughTheGivenContextAndReturnsAtOnce()
        {
            var token = Guid.NewGuid().ToString();
            var gate = new ManualResetEventSlim();
            var delivered = new ManualResetEventSlim();
            Mediator.Register(token, o => { gate.Wait(5000); delivered.Set(); });

            // With a SynchronizationContext given, delivery is posted through it. The base
            // context's Post queues to the thread pool, so NotifyColleagues returns while the
            // handler still waits on the gate and delivered is still unset.
            Mediator.NotifyColleagues(token, null, new SynchronizationContext());

            Assert.False(delivered.IsSet);
            gate.Set();
            Assert.True(delivered.Wait(5000));
        }

        [Fact]
        public void ContextServiceRunsInlineOnItsOwnDispatcherThread()
        {
            var service = new ContextService();
            var ran = false;
            // ran is already true when BeginInvoke returns, so on the thread that created the
            // service the action runs synchronously instead of being queued.
            service.BeginInvoke(() => ran = true);
            Assert.True(ran);
        }

        private class Bindable : BindableBase
        {
            private string text;
            /// <summary>
            /// SetProperty compares the new value with the backing field and raises PropertyChanged
            /// named Text only when they differ.
            /// </summary>
            public string Text { get => text; set => SetProperty(ref text, value); }
        }

        [Fact]
        public void SetPropertyRaisesOnlyWhenTheValueChanges()
        {
            var bindable = new Bindable();
            var names = new List<string>();
            bindable.PropertyChanged += (s, e) => names.Add(e.PropertyName);

            bindable.Text = "a";
            // Assigning the same value again raises nothing, so a, a, b gives two events, not
            // three.
            bindable.Text = "a";
            bindable.Text = "b";

            Assert.Equal(new[] { "Text", "Text" }, names);
        }
    }
}
