using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// What the per-model camera profiles say for the live view: whether it is brightened and how the
/// camera is mounted.
/// </summary>
public sealed class LiveViewProfiles
{
	readonly ISettingsStore _store;
	readonly ILogger _log;

	/// <summary>
	/// One load. Its failures stay inside the task so nothing throws into <see cref="Brightens"/>.
	/// </summary>
	Task? _load;

	readonly object _gate = new();
	readonly Dictionary<string, bool> _on = new(StringComparer.Ordinal);
	readonly Dictionary<string, string> _mounts = new(StringComparer.Ordinal);

	/// <summary>
	/// Models the Camera tab has set. Load compares.
	/// <para>
	/// If a value arrives after the settings are read and before the load completes, the screen's
	/// intent wins.
	/// </para>
	/// </summary>
	readonly HashSet<string> _setOn = new(StringComparer.Ordinal);
	readonly HashSet<string> _setMount = new(StringComparer.Ordinal);

	public LiveViewProfiles(ISettingsStore store, ILogger<LiveViewProfiles> log)
	{
		_store = store;
		_log = log;
	}

	/// <summary>The one load, or a completed task when none has started.</summary>
	internal Task Loaded
	{
		get { lock (_gate) { return _load ?? Task.CompletedTask; } }
	}

	public bool Brightens(string model)
	{
		if (model == null) return false;
		lock (_gate)
		{
			// The first read of any model starts the load; later reads see whatever has landed so
			// far, so early calls answer false until it completes.
			_load ??= Task.Run(LoadAsync);
			return _on.TryGetValue(model, out var on) && on;
		}
	}

	/// <summary>The camera's mount: "landscape" (the default) or what the profile says.</summary>
	public string MountOf(string model)
	{
		if (model == null) return "landscape";
		lock (_gate)
		{
			_load ??= Task.Run(LoadAsync);
			// Until the load finishes, or when it failed, every model reads as landscape.
			return _mounts.TryGetValue(model, out var m) ? m : "landscape";
		}
	}

	/// <summary>
	/// The Camera tab keeps this current as the profile changes, so a model changed this session
	/// counts from the moment it lands rather than from the next launch. Marks the value as the
	/// screen's, keeping the load from overwriting it.
	/// </summary>
	public void SetBrighten(string model, bool on)
	{
		lock (_gate)
		{
			_on[model] = on;
			// Marking the model keeps a load still in flight from replacing this value with the
			// stored one.
			_setOn.Add(model);
		}
	}

	/// <summary>The camera's mount. The Camera tab keeps this current, as with <see cref="SetBrighten"/>.</summary>
	public void SetMount(string model, string mount)
	{
		lock (_gate)
		{
			_mounts[model] = mount;
			_setMount.Add(model);
		}
	}

	/// <summary>
	/// Reads both values from the profiles map, keeping any the Camera tab has already set.
	/// </summary>
	async Task LoadAsync()
	{
		try
		{
			var camera = (await _store.LoadAsync().ConfigureAwait(false)).Camera;
			// Applied under the gate so a set arriving mid-load is either already marked here or
			// lands after and wins.
			lock (_gate)
			{
				foreach (var (model, profile) in camera.Profiles)
				{
					// Only models the screen hasn't touched take the stored value.
					if (!_setOn.Contains(model)) _on[model] = profile.BrightenLiveView;
					if (!_setMount.Contains(model)) _mounts[model] = profile.Mount;
				}
			}
		}
		catch (Exception e)
		{
			// The failure is swallowed and the task still completes, so awaiting Loaded never
			// throws.
			_log.LogWarning(e, "Capture: couldn't read the camera profiles; the live view isn't brightened or turned until the Camera tab is changed");
		}
	}
}
