using System;

namespace hc_appCtrl2;

/// <summary>A watched program: its path, its window's Z order and the path it was asked for (Item3).</summary>
public class Subscriber : Tuple<string, int, string>
{
    public Subscriber(string path, int zOrder, string requestPath) : base(path, zOrder, requestPath)
    {
    }
}
