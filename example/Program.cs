// The start: does the host's part for the plug-in, with one doll thrown by the player for each
// duration given on the command line, and prints once a game second what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using RoR2.Projectile;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ShowForgiveMeTimer.Example
{
    internal static class Program
    {
        // With no doll thrown, this many game seconds are shown (the preview, if it is on).
        private const float IdleSeconds = 10f;

        private static int Main(string[] args)
        {
            var durations = new List<float>();
            foreach (string arg in args)
            {
                if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float duration))
                {
                    Console.Error.WriteLine("Duração inválida: " + arg + " (em segundos, como 5 ou 2.5)");
                    return 2;
                }
                durations.Add(duration);
            }

            using var host = new Host();
            foreach (float duration in durations)
            {
                host.Throw(duration, host.Body.gameObject);
            }

            int shownSecond = -1;
            do
            {
                host.Frame();
                if ((int)Time.time > shownSecond)
                {
                    shownSecond = (int)Time.time;
                    Console.WriteLine(host.Describe());
                }
            }
            while (durations.Count > 0 ? Object.FindObjectsOfType<DeathProjectile>().Length > 0 : Time.time < IdleSeconds);

            if (durations.Count > 0)
            {
                // The frame that removed the last doll hid the bars.
                Console.WriteLine(host.Describe());
            }
            Object.Destroy(host.Run.gameObject);
            Console.WriteLine("Fim da partida.");
            return 0;
        }
    }
}
