// The start: plays the engine's part around MediaManager in the current folder (config.json, data.json, styles.json):
// the frame loop, and the loading screen, which prints LoadingManager's text when it changes.
using System;
using System.IO;
using UnityEngine;

string lInfo = null;
CoroutineObject.GetInstance().StartCoroutine(MediaManager.GetInstance().Setup());
// The loop ends once Setup and every coroutine it waits on have finished.
do
{
    // Print only when the text changes, so each loading step shows once although the loop spins
    // every frame.
    if (LoadingManager.Info != lInfo)
    {
        lInfo = LoadingManager.Info;
        Console.WriteLine("[Chargement] " + lInfo);
    }
}
while (MonoBehaviour.RunFrame());

Console.WriteLine("Media : " + MediaManager.GetInstance().MediaFolder);
foreach (string lFile in Directory.GetFiles(MediaManager.GetInstance().MediaFolder))
{
    Console.WriteLine("  " + Path.GetFileName(lFile));
}
