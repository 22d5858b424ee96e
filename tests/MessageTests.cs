using System;
using TellaDor.Services.Network.Messages;
using UnityEngine.Networking;
using Xunit;

namespace Tests
{
    public class MessageTests
    {
        static T RoundTrip<T>(BaseNetMessage sent) where T : BaseNetMessage, new()
        {
            var writer = new NetworkWriter();
            sent.Serialize(writer);
            var received = new T();
            received.Deserialize(new NetworkReader(writer.ToArray()));
            return received;
        }

        [Fact]
        public void MessagesReadBackTheValuesTheyWrote()
        {
            var surface = RoundTrip<DefSurfInitialStatusMessage>(new DefSurfInitialStatusMessage(3, 64, 3, new[] { 0.5f, -1.25f, 7f }));
            Assert.Equal(3, surface.id);
            Assert.Equal(64, surface.pixelsLength);
            Assert.Equal(new[] { 0.5f, -1.25f, 7f }, surface.texture);

            var spawn = RoundTrip<SpawnResponseNetMessage>(new SpawnResponseNetMessage(12, new NetworkInstanceId(4000000000)));
            Assert.Equal(12, spawn.requestId);
            Assert.Equal(4000000000u, spawn.instanceId.Value);

            var sentTelemetry = new TelemetryNetMessage();
            sentTelemetry.AddData(1, 36.5f);
            sentTelemetry.AddData(300, -2.25f);
            sentTelemetry.AddData(1, 40f);
            var telemetry = RoundTrip<TelemetryNetMessage>(sentTelemetry);
            Assert.Equal(2, telemetry.GetData().Count);
            Assert.Equal(40f, telemetry.GetData()[1]);
            Assert.Equal(-2.25f, telemetry.GetData()[300]);

            var light = RoundTrip<TrafficLightNetMessage>(new TrafficLightNetMessage(9, TSTrafficLight.LightType.Green, 30, -90));
            Assert.Equal(9, light.trafficLightId);
            Assert.Equal(TSTrafficLight.LightType.Green, light.lightOn);
            Assert.Equal(30, light.timer);
            Assert.Equal(-90, light.rotX);
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(4)]
        public void SurfaceStatusRefusesALengthTheBytesCannotHold(int length)
        {
            var writer = new NetworkWriter();
            writer.Write(1);
            writer.Write(64);
            writer.Write(length);
            writer.Write(0.5f);
            writer.Write(0.5f);
            writer.Write(0.5f);

            Assert.Throws<FormatException>(() => new DefSurfInitialStatusMessage().Deserialize(new NetworkReader(writer.ToArray())));
        }
    }
}
