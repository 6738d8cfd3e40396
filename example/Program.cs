// The loader's part, as the game's plug-in loader does it: a GameObject with the plug-in
// component, then engine frames until the plug-in's Start has finished (at most ten seconds).
using UnityEngine;

var loader = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(loader);
loader.AddComponent<CalsaRia.BriririxPlugin>();
for (int frame = 0; frame < 600 && (frame == 0 || EngineLoop.RunningCoroutines > 0); frame++)
    EngineLoop.Step(1f / 60);
