// Test helpers: the host started once in this process, as stubs/Game starts it, and the host as a child
// process in a copy of stubs/Game's output with a config file of its own.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class GameRunner
{
    private static readonly StringWriter output = new StringWriter();

    static GameRunner()
    {
        Console.SetOut(output);
        Host.Start();
        Startup = output.ToString();
    }

    /// <summary>All that was printed so far.</summary>
    public static string Log => output.ToString();

    /// <summary>What the host printed while it started and loaded the plugins.</summary>
    public static string Startup { get; }

    /// <summary>
    /// Runs the commands in a new solo level (no keys held, no microphone input, no MenuLib focus, the last
    /// speech played out) and
    /// returns what was printed: log lines and a status line after each command.
    /// </summary>
    public static string Solo(params string[] commands)
    {
        Host.Run("release V");
        Microphone.Hear(null);
        Type.GetType("MenuLib.MonoBehaviors.REPOInputStringSystem, MenuLib").GetField("hasAnyFocus").SetValue(null, false);
        Host.Run("solo");
        Host.Run("wait 1");
        return Then(commands);
    }

    /// <summary>Runs the commands where the last ones left off.</summary>
    public static string Then(params string[] commands)
    {
        int start = output.GetStringBuilder().Length;
        foreach (string command in commands)
        {
            Host.Run(command);
            Console.WriteLine(Host.Status());
        }
        return output.ToString().Substring(start);
    }

    /// <summary>Runs the host as a child process with its own config file.</summary>
    public static string Fresh(string config, params string[] commands)
    {
        string gameDir = typeof(GameRunner).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "GameDir").Value;
        string dir = Directory.CreateTempSubdirectory("solochatvoicekeep-").FullName;
        try
        {
            foreach (string file in Directory.GetFiles(gameDir, "*", SearchOption.AllDirectories).Where(f => !Path.GetRelativePath(gameDir, f).StartsWith(Path.Combine("BepInEx", "config"))))
            {
                string target = Path.Combine(dir, Path.GetRelativePath(gameDir, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.Garranex.solochatvoicekeep.cfg"), config);
            var info = new ProcessStartInfo("dotnet", "Game.dll") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            using Process process = Process.Start(info);
            process.StandardInput.Write(string.Join("\n", commands) + "\n");
            process.StandardInput.Close();
            string text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return text;
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>A value of the last status line in the output.</summary>
    public static string Status(string text, string key)
    {
        string line = text.Split('\n').Last(l => l.StartsWith("[status]"));
        int at = line.IndexOf(" " + key + "=", StringComparison.Ordinal) + key.Length + 2;
        return line[at] == '"' ? line.Substring(at + 1, line.IndexOf('"', at + 1) - at - 1) : line.Substring(at).Split(' ')[0].Trim();
    }

    public static float Number(string text, string key) => float.Parse(Status(text, key), CultureInfo.InvariantCulture);

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);

    /// <summary>A 16-bit mono WAV file of a square wave whose mean absolute sample is amplitude.</summary>
    public static string Wav(float amplitude)
    {
        string path = Path.Combine(Path.GetTempPath(), "mic-" + amplitude.ToString(CultureInfo.InvariantCulture) + ".wav");
        using var writer = new BinaryWriter(File.Create(path));
        int samples = 44100;
        writer.Write("RIFF".ToCharArray());
        writer.Write(36 + samples * 2);
        writer.Write("WAVEfmt ".ToCharArray());
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(44100);
        writer.Write(44100 * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data".ToCharArray());
        writer.Write(samples * 2);
        for (int i = 0; i < samples; i++)
        {
            writer.Write((short)Math.Round((i / 50 % 2 == 0 ? 1 : -1) * amplitude * 32768));
        }
        return path;
    }
}
