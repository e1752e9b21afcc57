using System;
using UnityEngine;

namespace SmoothRunning.Example
{
    /// <summary>
    /// Starts the game with the mod as the game starts a mod, sets the settings given as id=value,
    /// flies, warps, changes scene, and shows the settings page.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Host.Start();
            foreach (string given in args) Host.Set(given);

            Host.Launch();
            Host.Frames(6);
            Host.Warp(2);
            string warped = Budget();
            Host.Frames(6);
            Console.WriteLine("host: the terrain's share of a frame: " + warped + " s at 100x, " + Budget() + " s 6 s after");

            int cleanUps = 0;
            for (int i = 0; i < 2; i++)
            {
                int before = Resources.UnloadCount;
                Host.ChangeScene(GameScenes.SPACECENTER);
                Host.Frames(1);
                Host.Launch();
                Host.Frames(2);
                cleanUps += Resources.UnloadCount - before;
            }
            Console.WriteLine("host: the clean-up ran " + cleanUps + " times in 4 scene changes");
            int steps = Host.Home.pqsController.Steps;
            Host.Frames(1f / Host.Rate);
            Console.WriteLine("host: the home world's terrain's update steps in the last frame: " + (Host.Home.pqsController.Steps - steps));
            Host.Page();
        }

        static string Budget() => Host.Home.pqsController.maxFrameTime.ToString("0.###");
    }
}
