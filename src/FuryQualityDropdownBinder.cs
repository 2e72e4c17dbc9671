/*
 * Binds a TMP dropdown to a quality settings manager. When enabled, it fills the options from the
 * manager's available presets and selects the current one. It then forwards user choices to the
 * manager as preset indices. The dropdown falls back to this object's own component if none is
 * assigned.
 */
using TMPro;
using GallaTix.GarsaTo.Performance;
using UnityEngine;

public sealed class FuryQualityDropdownBinder : MonoBehaviour
{
	[SerializeField] private FuryQualitySettingsManager qualitySettingsManager;
	[SerializeField] private TMP_Dropdown dropdown;

	private bool _isPopulating;

	private void Awake() {
		if (dropdown == null) {
			dropdown = GetComponent<TMP_Dropdown>();
		}
	}

	private void OnEnable() {
		Populate();

		if (dropdown != null) {
			dropdown.onValueChanged.AddListener(OnDropdownValueChanged);
		}
	}

	private void OnDisable() {
		if (dropdown != null) {
			dropdown.onValueChanged.RemoveListener(OnDropdownValueChanged);
		}
	}

	public void Populate() {
		if (qualitySettingsManager == null || dropdown == null || qualitySettingsManager.PresetSet == null) {
			return;
		}

		// _isPopulating blocks OnDropdownValueChanged while the options are rebuilt, so
		// repopulating never reapplies a preset.
		_isPopulating = true;
		var optionData = new System.Collections.Generic.List<TMP_Dropdown.OptionData>();
		int availablePresetCount = qualitySettingsManager.PresetSet.GetAvailablePresetCount();
		for (int i = 0; i < availablePresetCount; i++) {
			FuryQualityPreset preset = qualitySettingsManager.PresetSet.GetAvailablePreset(i);
			// A null preset still gets a row so that indices stay aligned; index 0 becomes "Preset
			// 1".
			string label = preset != null ? preset.DisplayName : $"Preset {i + 1}";
			optionData.Add(new TMP_Dropdown.OptionData(label));
		}

		dropdown.ClearOptions();
		dropdown.AddOptions(optionData);
		int currentIndex = qualitySettingsManager.GetCurrentAvailablePresetIndex();
		// A negative current index, meaning no match, selects the first option; the value is set
		// without notifying listeners.
		dropdown.SetValueWithoutNotify(Mathf.Max(0, currentIndex));
		dropdown.RefreshShownValue();
		_isPopulating = false;
	}

	private void OnDropdownValueChanged(int index) {
		if (_isPopulating || qualitySettingsManager == null) {
			return;
		}

		qualitySettingsManager.ApplyAvailablePresetByIndex(index);
	}
}
