/*
 * Sets up the add-on once per game session. A singleton check keeps only the first plugin
 * instance. Logging, configuration and the two masked-appearance patches then start
 * unconditionally. Voice capture, the diagnostic recording guard, a persistent hidden object,
 * quieter voice-chat logs and the scene-load hook start only when the voice line frequency is
 * positive. OnDestroy unsubscribes the hook and uninstalls the patches.
 */
using BepInEx;
using Dissonance;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace SkinwalkersCompat;
[BepInPlugin("RENRADEX.SkinwalkersCompat", "SkinwalkersCompat", "2.3.1")]
[BepInIncompatibility("exampledev.OptimizedSkinwalkers")]
[BepInIncompatibility("ExampleAuthor.SkinwalkerMod")]
public class SkinwalkersCompatPlugin : BaseUnityPlugin
{
	public static SkinwalkersCompatPlugin? Instance { get; private set; }
	private void Awake()
	{
		if (Instance == null)
		{
			Instance = this;
		}
		else if (Instance != this)
		{
			// A duplicate instance destroys itself before installing anything, so patches and the
			// scene hook are never registered twice by it.
			Object.Destroy(this);
			return;
		}
		SkinwalkerLogger.Initialize("RENRADEX.SkinwalkersCompat");
		SkinwalkerLogger.Log("SkinwalkersCompat STARTING UP v2.3.1");
		SkinwalkerConfig.InitConfig(Config);
		MaskedCosmeticMimicry.Install();
		MaskedPresentation.Install();
		if (SkinwalkerConfig.VoiceLineFrequency.Value <= 0f)
		{
			SkinwalkerLogger.LogWarning("VoiceLineFrequency set to <= 0. Skipping voice mimicry initialization (Masked cosmetic mimicry remains governed by its own toggle).");
			return;
		}
		MemoryVoiceCapture.Install();
		DiagnosticWavGuard.Install();
		CreateSkinwalkerModPersistent();
		SetDissonanceLogLevel();
		SceneManager.sceneLoaded += SkinwalkerNetworkManagerHandler.OnSceneLoaded;
	}
	private void OnDestroy()
	{
		// A duplicate destroyed in Awake installed nothing, so it leaves the live instance's hooks.
		if (Instance != this)
		{
			return;
		}
		SceneManager.sceneLoaded -= SkinwalkerNetworkManagerHandler.OnSceneLoaded;
		MemoryVoiceCapture.Uninstall();
		DiagnosticWavGuard.Uninstall();
		MaskedCosmeticMimicry.Uninstall();
		MaskedPresentation.Uninstall();
	}
	private void SetDissonanceLogLevel()
	{
		foreach (LogCategory category in System.Enum.GetValues(typeof(LogCategory)))
		{
			// Category value 0 keeps its current level; every other category is raised to Error so
			// only errors are logged.
			if (category != 0)
			{
				Logs.SetLogLevel(category, LogLevel.Error);
			}
		}
	}
	private void CreateSkinwalkerModPersistent()
	{
		GameObject persistentObject = new GameObject("SkinwalkersCompat Mod");
		persistentObject.AddComponent<SkinwalkerModPersistent>();
		// HideAndDontSave plus DontDestroyOnLoad keep the object out of the hierarchy and alive
		// across scene loads.
		persistentObject.hideFlags = HideFlags.HideAndDontSave;
		Object.DontDestroyOnLoad(persistentObject);
	}
}
