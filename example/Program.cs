// The example host plays the game's part: it builds a small world, starts the plugins through the
// BepInEx Chainloader, runs about three seconds of frames, quits as the game does and prints the log.
using System;
using BepInEx.Bootstrap;
using UnityEngine;

Example.World.Build();
Chainloader.Start();
for (int frame = 0; frame < 60; frame++) PlayerLoop.RunFrame(0.05f);
UnityEngine.Object.Destroy(Chainloader.ManagerObject);
foreach (var line in BepInEx.Logging.Logger.Lines) Console.WriteLine(line);
