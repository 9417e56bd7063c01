// Stand-in for the software center's side of the pipe: a plain client. It connects to the
// pipe it is named, sends each line of its standard input as one request, prints each reply
// line, and sends the next request once an outcome line (one with "ok") has come back. It
// ends when the worker hangs up or its input ends.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

static class HostClient
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: mono HostClient.exe PIPE-NAME < requests");
            return 2;
        }
        using (var pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut))
        {
            pipe.Connect(10000);
            var utf8 = new UTF8Encoding(false);
            Console.OutputEncoding = utf8;   // replies are printed as the worker wrote them
            var reader = new StreamReader(pipe, utf8);
            var writer = new StreamWriter(pipe, utf8) { AutoFlush = true, NewLine = "\n" };
            try
            {
                string request, reply;
                while ((request = Console.In.ReadLine()) != null)
                {
                    writer.WriteLine(request);
                    do
                    {
                        if ((reply = reader.ReadLine()) == null) return 0;   // the worker hung up
                        Console.WriteLine(reply);
                    } while (!reply.Contains("\"ok\""));
                }
            }
            catch (IOException) { }   // the worker hung up while a request was sent
        }
        return 0;
    }
}
