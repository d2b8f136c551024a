// The recordings library's example: records the default input for the seconds given, stamping every
// OSC datagram that arrives on the broadcast port into the recording, and prints the .rave path.
//
//   dotnet run --project examples/RecordExample -- <output-folder> <seconds>
using System.Net;
using MimeLia.Osc;
using MimeLia.OscContract;
using MimeLia.Recordings;

if (args.Length != 2 || !int.TryParse(args[1], out int seconds) || seconds <= 0)
{
    Console.Error.WriteLine("usage: MimeLia.RecordExample <output-folder> <seconds>");
    return 2;
}
string outputFolder = args[0];

// Temporaries left by a recording that never stopped are of no further use.
RecordingWriter.CleanStaleTemporaries(outputFolder);

// Channels 0 and 1 of the default input become the recording's left and right.
using CoreAudioInputCapture capture = CoreAudioInputCapture.OpenDefaultInput(0, 1);
using RecordingWriter writer = new(capture, outputFolder, new RecordingWriterOptions
{
    OscRateHz = 60,
    OscPort = RaveOscPorts.DefaultBroadcast,
    AppVersion = typeof(Program).Assembly.GetName().Version!.ToString(),
    SessionId = Guid.NewGuid().ToString(),
});

// Every datagram goes to the writer, which stamps it on the capture clock while it records.
using OscUdpSocket socket = new(new IPEndPoint(IPAddress.Any, RaveOscPorts.DefaultBroadcast));
socket.PacketReceived += (packet, _) => writer.AppendOscPacket(packet);
socket.Start();

writer.Start();
Thread.Sleep(TimeSpan.FromSeconds(seconds));
Console.WriteLine(writer.Stop());
return 0;
