// Splits a SQL file into chunks and prints, for each chunk, where it starts, its type, its text,
// its messages and its formatted text.
// Usage: dotnet run --project example -- FILE.sql [LANGUAGE]
using System;
using System.IO;
using Quest.QP5;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: example FILE.sql [LANGUAGE]");
            return 2;
        }
        Shell.Init();
        Language language = args.Length > 1 ? Shell.GetLanguageIdByString(args[1]) : Language.Oracle;
        int status = 0;
        using (Shell shell = new Shell(language))
        using (ChunkList chunks = shell.Chunks(new FileInfo(args[0])))
        {
            if (chunks == null)
            {
                Console.Error.WriteLine("cannot read " + args[0]);
                status = 1;
            }
            else
            {
                foreach (Chunk chunk in chunks)
                {
                    Console.WriteLine("-- line {0}, column {1}: {2}", chunk.Line, chunk.Column,
                        Shell.GetChunkTypeStringById((int)chunk.ChunkType));
                    Console.WriteLine(chunk.Text);
                    foreach (Message message in chunk.Messages)
                        Console.WriteLine("-- {0} ({1}): {2}", message.Severity, message.Type, message.Text);
                    Console.WriteLine("-- formatted:");
                    Console.WriteLine(chunk.FormattedText());
                }
            }
        }
        Shell.Cleanup();
        return status;
    }
}
