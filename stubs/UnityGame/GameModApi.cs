// Stand-in of the Unity game's mod API as 003's ModApi uses it: IModApi, Mod, Log.Out, ModEvents.GameStartDone.
using System;
using System.Collections.Generic;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
}

public static class Log
{
    public static void Out(string _s) { Console.WriteLine(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + " INF " + _s); }
}

public class ModEvent<TData> where TData : struct
{
    public delegate void ModEventHandlerDelegate(ref TData _data);
    private readonly List<ModEventHandlerDelegate> handlers = new List<ModEventHandlerDelegate>();
    public void RegisterHandler(ModEventHandlerDelegate _handlerFunc) { handlers.Add(_handlerFunc); }
    // Called by the game (stubs/UnityHost) when the event happens.
    public void Invoke(ref TData _data) { foreach (var h in handlers) h(ref _data); }
}

public static class ModEvents
{
    public struct SGameStartDoneData { }
    public static readonly ModEvent<SGameStartDoneData> GameStartDone = new ModEvent<SGameStartDoneData>();
}
