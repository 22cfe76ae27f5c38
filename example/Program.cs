// Plays the part of the game's scripts and of the engine's frame loop: fetches and downloads one URL.
using System;
using System.Diagnostics;
using System.Threading;
using Torrenex;

if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project example -- URL SAVE_PATH [BODY]");
    return 2;
}

bool fetched = false, downloaded = false;
var dataRequest = new HttpRequest(args[0]);
if (args.Length > 2)
{
    dataRequest.HttpBody = args[2];
}
var dataTask = new HttpDataTask();
dataTask.OnTaskFinishCallback = (task, data, error) =>
{
    Console.WriteLine(error == null ? "fetched: " + data : "fetch error " + error.Code + ": " + error.Description);
    fetched = true;
};
dataTask.Start(dataRequest);

var downloadTask = new HttpDownloadTask();
downloadTask.SavePath = args[1];
downloadTask.OnTaskProgressCallback = (task, cur, total) => Console.WriteLine("progress: " + cur + "/" + total);
downloadTask.OnTaskFinishCallback = (task, error) =>
{
    Console.WriteLine(error == null ? "saved: " + args[1] : "download error " + error.Code + ": " + error.Description);
    downloaded = true;
};
downloadTask.Start(new HttpRequest(args[0]));

// The frame loop: pump Runloop once a frame until both callbacks have come.
var clock = Stopwatch.StartNew();
while (!(fetched && downloaded))
{
    if (clock.Elapsed.TotalSeconds > 60)
    {
        Console.WriteLine("gave up after 60 seconds");
        return 1;
    }
    Runloop.Update();
    Thread.Sleep(16);
}
return 0;
