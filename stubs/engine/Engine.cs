// Stand-in for the remote-desktop engine that the receiver unpacks from engine.zip and starts with the
// technician's peer id and the grant: it shares no screen and draws nothing, it runs until it is ended.
using System;
using System.Threading;

static class Engine {
    static void Main(string[] args) {
        Console.WriteLine("engine: peer " + args[0] + ", grant " + args[1]);
        Thread.Sleep(Timeout.Infinite);
    }
}
