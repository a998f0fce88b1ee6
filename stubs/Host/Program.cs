// Stand-in for the phone platform: the phone itself, as a console. It starts the app and shows its
// first screen; then each input line is a command (or the answer to an alert or file picker) until
// `quit` or the end of the input.
using Host;

using var host = new PhoneHost(Console.Out);
host.Start();
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    host.Send(line);
