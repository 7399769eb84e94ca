/*
 * Gives a MonoBehaviour type T one live instance reachable through Instance. The first component
 * to wake claims the static slot, later ones remove themselves, and OnDestroy frees the slot. The
 * non-generic holder carries an attribute that keeps the instance across scene loads.
 */
using System;
using UnityEngine;

namespace ET
{
    public static class SingletonMonoBehaviour
    {
	    public class InstantiationSettings : Attribute
	    {
		    public bool dontDestroyOnLoad = false;
	    }
    }

    public abstract class SingletonMonoBehaviour<T> : MonoBehaviour where T : SingletonMonoBehaviour<T>
    {
	    private static T _instance;
	    public static T Instance
	    {
		    get
		    {
			    // This lazy lookup serves callers that run before Awake. It includes inactive
			    // objects and is skipped outside play mode.
			    if (_instance == null && Application.isPlaying)
			    {
				    var instances = FindObjectsOfType<T>(true);
				    if (instances.Length > 0)
				        _instance = instances[0];
			    }

			    return _instance;
		    }
	    }
	    
	    protected virtual void Awake()
	    {
		    if (_instance == null || _instance == this)
		    {
			    _instance = this as T;
			    InitializeSingleton();
		    }
		    else if (_instance != this)
		    {
			    Debug.LogWarning(
				    $"An instance of {typeof(T)} already exists, destroying this instance.");
			    // Only the duplicate component is destroyed; its GameObject remains.
			    Destroy(this);
		    }
	    }
	    
	    protected virtual void OnDestroy()
	    {
		    if (_instance == this)
			    _instance = null;
	    }
	    
	    private static void InitializeSingleton()
	    {
		    SingletonMonoBehaviour.InstantiationSettings config =
			    Attribute.GetCustomAttribute(typeof(T), typeof(SingletonMonoBehaviour.InstantiationSettings))
				    as SingletonMonoBehaviour.InstantiationSettings;
		    // Without the attribute, or with dontDestroyOnLoad set to false, the instance stays
		    // tied to its scene.
		    if (config is not {dontDestroyOnLoad: true}) 
			    return;
		    DontDestroyOnLoad(_instance.transform);
	    }
    }
}
