using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EclipseFixes
{
    /// <summary>
    /// Marks class-synergy multipliers on Eclipse's stat rows. Runs as a postfix of Tab.UpdateRow and
    /// appends one extra "×N" label child to the row's Root when the player's class scales that stat.
    /// The label is hidden again when the multiplier is 1 or less.
    ///
    /// The multiplier comes from Eclipse's HudUtilities.ClassSynergy&lt;StatType&gt;, fed with the class
    /// and synergy data the HUD already holds. PanelKind decides whether the row index is read as a
    /// weapon stat or a blood stat.
    /// </summary>
    [HarmonyPatch]
    internal class StatSynergyMarker
    {
        // Which stat panel is currently shown.
        internal const int WeaponPanel = 0;
        internal const int BloodPanel = 1;
        /// <summary>
        /// Set by the StatPanelKind prefixes. Each UpdateRow reads the value left by the most
        /// recent panel update, and the default 0 reads rows as weapon stats.
        /// </summary>
        internal static volatile int PanelKind;

        static readonly Type TabT = EclipseTypes.Tab;
        static readonly FieldInfo FClassType = AccessTools.Field(EclipseTypes.DataHUD, "_classType");
        static readonly FieldInfo FSynergies = AccessTools.Field(EclipseTypes.DataService, "_classStatSynergies");
        static readonly PropertyInfo PStatIndex, PNameText, PRoot;
        static readonly MethodInfo MClassSynergy;

        const string MarkerName = "SynergyMarker";

        /// <summary>
        /// If anything here throws or is not found, the fields stay null and Postfix returns early
        /// for every row.
        /// </summary>
        static StatSynergyMarker()
        {
            try
            {
                Type rowT = TabT.GetNestedType("StatBonusRow", BindingFlags.NonPublic);
                if (rowT != null)
                {
                    PStatIndex = rowT.GetProperty("StatIndex", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    PNameText = rowT.GetProperty("NameText", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    PRoot = rowT.GetProperty("Root", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                }
                // Takes the first generic ClassSynergy with three parameters. Postfix passes (stat
                // enum, class type, synergies) in that order.
                MClassSynergy = AccessTools.GetDeclaredMethods(EclipseTypes.HudUtilities)
                    .FirstOrDefault(m => m.Name == "ClassSynergy" && m.IsGenericMethodDefinition && m.GetParameters().Length == 3);
            }
            catch (Exception e) { EclipseFixesPlugin.Logger?.LogError("StatSynergyMarker init: " + e); }
        }

        static Type _tmpTextSType;
        static Il2CppSystem.Type _tmpIl2CppType;
        static PropertyInfo _pText, _pColor, _pFontSize, _pAlignment, _pWrap, _pRaycast, _pFont;
        static bool _tmpPropsResolved;

        static void ResolveTmpProps()
        {
            if (_tmpPropsResolved || _tmpTextSType == null) return;
            // The flag is set before the lookups, so resolution runs only once. Missing properties
            // stay null and are skipped where they are used.
            _tmpPropsResolved = true;
            const BindingFlags bf = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;
            _pText = _tmpTextSType.GetProperty("text", bf);
            _pColor = _tmpTextSType.GetProperty("color", bf);
            _pFontSize = _tmpTextSType.GetProperty("fontSize", bf);
            _pAlignment = _tmpTextSType.GetProperty("alignment", bf);
            _pWrap = _tmpTextSType.GetProperty("enableWordWrapping", bf);
            _pRaycast = _tmpTextSType.GetProperty("raycastTarget", bf);
            _pFont = _tmpTextSType.GetProperty("font", bf);
        }

        // The TMP text type is taken once from an existing label (the row's NameText); its
        // Il2Cpp type is used for AddComponent/GetComponent and its properties are cached.
        static bool _warnedNoTmp, _firstLogged;
        static bool EnsureTmpType(object nameText)
        {
            // The type taken from the first NameText seen is kept for all later rows and labels.
            if (_tmpIl2CppType != null) return true;
            if (nameText == null) return false;
            try
            {
                _tmpTextSType = nameText.GetType();
                // AddComponent and GetComponent take the Il2Cpp type, not the managed System.Type.
                _tmpIl2CppType = Il2CppInterop.Runtime.Il2CppType.From(_tmpTextSType);
                ResolveTmpProps();
                return _tmpIl2CppType != null;
            }
            catch (Exception e)
            {
                EclipseFixesPlugin.Logger?.LogWarning("StatSynergyMarker: TMP type resolve failed: " + e.Message);
                return false;
            }
        }

        // Single patch target: every stat row is updated through UpdateRow.
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(TabT, "UpdateRow");
        }

        // Appending our marker as an extra child leaves the row's own children untouched.
        static void Postfix(object row)
        {
            try
            {
                if (row == null || PStatIndex == null || PNameText == null || PRoot == null || MClassSynergy == null) return;
                object ct = FClassType != null ? FClassType.GetValue(null) : null;
                object syn = FSynergies != null ? FSynergies.GetValue(null) : null;
                if (ct == null || syn == null) return;

                int statIdx;
                // If StatIndex cannot be converted, the row's marker is left unchanged.
                try { statIdx = Convert.ToInt32(PStatIndex.GetValue(row)); } catch { return; }

                bool blood = PanelKind == BloodPanel;
                Type statT = blood ? EclipseTypes.BloodStatType : EclipseTypes.WeaponStatType;
                if (statT == null) return;
                MethodInfo generic;
                // One closed generic is cached per stat type, so MakeGenericMethod runs at most
                // twice.
                if (blood) generic = _bloodCall ??= MClassSynergy.MakeGenericMethod(statT);
                else       generic = _weaponCall ??= MClassSynergy.MakeGenericMethod(statT);
                // Enum.ToObject does no range check, so an index with no named member is still
                // passed through.
                float mult = Convert.ToSingle(generic.Invoke(null, new object[] { Enum.ToObject(statT, statIdx), ct, syn }));

                GameObject root = PRoot.GetValue(row) as GameObject;
                if (root == null) return;
                object nameText = PNameText.GetValue(row);
                // A row has at most one marker, found by name and reused across updates.
                Transform existing = root.transform.Find(MarkerName);

                // The marker is hidden rather than destroyed, so the same object comes back when
                // the multiplier rises above 1.
                if (mult <= 1f)
                {
                    if (existing != null && existing.gameObject.activeSelf)
                        existing.gameObject.SetActive(false);
                    return;
                }

                // Ensure the typed TMP_Text class is resolved before we touch it. Without this,
                // _tmpIl2CppType stays null and the row never gets a marker.
                if (!EnsureTmpType(nameText))
                {
                    // The warning is logged once; later rows fail silently.
                    if (!_warnedNoTmp)
                    {
                        _warnedNoTmp = true;
                        EclipseFixesPlugin.Logger?.LogWarning("StatSynergyMarker: TMP type unresolved (nameText=" + (nameText == null ? "null" : nameText.GetType().FullName) + ") - markers disabled");
                    }
                    return;
                }

                if (!_firstLogged) { _firstLogged = true; EclipseFixesPlugin.Logger?.LogDebug($"StatSynergyMarker: synergy row stat={statIdx} mult={mult:0.##} panel={(blood ? "blood" : "weapon")}"); }

                // Each row gets its own marker with its own computed multiplier.
                GameObject marker = existing != null ? existing.gameObject : null;
                if (marker == null)
                {
                    marker = CreateMarker(root, nameText);
                    if (marker == null) return;
                }
                else if (!marker.activeSelf) marker.SetActive(true);

                // "0.##" drops trailing zeros: 2 -> "×2", 1.5 -> "×1.5", 1.333 -> "×1.33". The
                // number is formatted with the current culture.
                string text = "×" + mult.ToString("0.##");
                object tmp = TypedTmp(marker.GetComponent(_tmpIl2CppType));
                // Text is written only when it differs from the current value.
                if (tmp != null && _pText != null && _pText.GetValue(tmp) as string != text)
                    _pText.SetValue(tmp, text);
            }
            catch (Exception e) { EclipseFixesPlugin.Logger?.LogWarning("StatSynergyMarker: " + e); }
        }

        // Build the typed TMP wrapper from a component's raw pointer.
        static object TypedTmp(object baseWrapper)
        {
            try
            {
                if (baseWrapper == null || _tmpTextSType == null) return null;
                // Cached from the first wrapper type seen, so every later component is expected to
                // expose the same Pointer property.
                if (_pPointer == null)
                    _pPointer = baseWrapper.GetType().GetProperty("Pointer", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (_pPointer == null) return null;
                IntPtr raw = (IntPtr)_pPointer.GetValue(baseWrapper);
                if (raw == IntPtr.Zero) return null;
                // Wraps the same native object in the concrete TMP wrapper type through its IntPtr
                // constructor, so the cached properties can be applied to it.
                return Activator.CreateInstance(_tmpTextSType, new object[] { raw });
            }
            catch (Exception e) { EclipseFixesPlugin.Logger?.LogWarning("StatSynergyMarker TypedTmp: " + e.Message); return null; }
        }

        static PropertyInfo _pPointer;

        // Build a small ×N TMP label as the last child of the row, styled from the row's NameText.
        static GameObject CreateMarker(GameObject rowGo, object nameText)
        {
            try
            {
                if (_tmpIl2CppType == null || _tmpTextSType == null) return null;
                ResolveTmpProps();

                GameObject markerGo = new GameObject(MarkerName);
                RectTransform rt = markerGo.AddComponent<RectTransform>();
                // worldPositionStays false keeps local values, so the anchors set next apply
                // relative to the row.
                rt.SetParent(rowGo.transform, false);
                // Horizontally centered, stretched over the row's height, 48 wide. LayoutElement
                // + ignoreLayout pull it out of any containing layout group.
                rt.anchorMin = new Vector2(0.5f, 0f);
                rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                // Height 0 with anchors spanning 0..1 vertically makes the label exactly as tall
                // as the row.
                rt.sizeDelta = new Vector2(48f, 0f);
                rt.SetAsLastSibling();
                markerGo.AddComponent<LayoutElement>().ignoreLayout = true;

                Component markerComp = markerGo.AddComponent(_tmpIl2CppType);
                if (markerComp == null)
                {
                    EclipseFixesPlugin.Logger?.LogWarning("StatSynergyMarker CreateMarker: AddComponent returned null");
                    return null;
                }
                object marker = TypedTmp(markerComp);
                if (marker == null)
                {
                    EclipseFixesPlugin.Logger?.LogWarning("StatSynergyMarker CreateMarker: typed TMP wrapper failed");
                    return null;
                }

                // Inherit the NameText's font
                if (_pFont != null && nameText != null)
                {
                    PropertyInfo pFont = nameText.GetType().GetProperty("font", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    if (pFont != null)
                    {
                        object font = pFont.GetValue(nameText);
                        _pFont.SetValue(marker, font);
                    }
                }

                // A fixed color, not taken from NameText.
                if (_pColor != null) _pColor.SetValue(marker, new Color(1f, 0.843f, 0f, 1f));

                // Inherit the NameText's font size, falling back to 12.
                if (_pFontSize != null)
                {
                    float inheritSize = 12f;
                    if (nameText != null)
                    {
                        PropertyInfo pFS = nameText.GetType().GetProperty("fontSize", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                        // Keeps 12 when the size is missing, not a float, or not positive.
                        if (pFS != null && pFS.GetValue(nameText) is float f && f > 0f) inheritSize = f;
                    }
                    _pFontSize.SetValue(marker, inheritSize);
                }

                // Enum.Parse throws if the alignment type has no "Center" member, and the catch
                // below then returns null.
                if (_pAlignment != null) _pAlignment.SetValue(marker, Enum.Parse(_pAlignment.PropertyType, "Center"));
                if (_pWrap != null) _pWrap.SetValue(marker, false);
                if (_pRaycast != null) _pRaycast.SetValue(marker, false);

                EclipseFixesPlugin.Logger?.LogDebug($"StatSynergyMarker: centered marker created in '{rowGo.name}'");
                return markerGo;
            }
            catch (Exception e) { EclipseFixesPlugin.Logger?.LogWarning("StatSynergyMarker CreateMarker: " + e); return null; }
        }

        // ── Styled label helper ───────────────────────────────────────────────────────
        // Build a stretched TMP_Text child on a parent with the source text's font, a supplied
        // font size + color, centered and non-raycast. Returns the typed TMP wrapper.
        internal static object CreateStyledLabel(Transform parent, object sourceText, string text, float fontSize, Color color)
        {
            try
            {
                // Nothing is created when the parent or the source text is missing.
                if (parent == null || sourceText == null) return null;
                // Resolves the TMP type from sourceText if no row has done so yet.
                if (!EnsureTmpType(sourceText)) return null;

                GameObject go = new GameObject("Label");
                RectTransform rt = go.AddComponent<RectTransform>();
                rt.SetParent(parent, false);
                // The label stretches over the whole parent with zero insets.
                rt.anchorMin = UnityEngine.Vector2.zero;
                rt.anchorMax = UnityEngine.Vector2.one;
                rt.offsetMin = UnityEngine.Vector2.zero;
                rt.offsetMax = UnityEngine.Vector2.zero;

                Component comp = go.AddComponent(_tmpIl2CppType);
                // The half-built object is destroyed on failure, so no empty Label child is left
                // behind.
                if (comp == null) { EclipseFixesPlugin.Logger?.LogWarning("CreateStyledLabel: AddComponent returned null"); UnityEngine.Object.Destroy(go); return null; }
                object tmp = TypedTmp(comp);
                if (tmp == null) { EclipseFixesPlugin.Logger?.LogWarning("CreateStyledLabel: typed TMP wrapper failed"); UnityEngine.Object.Destroy(go); return null; }

                if (_pFont != null)
                {
                    PropertyInfo pFont = sourceText.GetType().GetProperty("font", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    if (pFont != null) _pFont.SetValue(tmp, pFont.GetValue(sourceText));
                }
                if (_pText != null) _pText.SetValue(tmp, text);
                if (_pColor != null) _pColor.SetValue(tmp, color);
                if (_pFontSize != null) _pFontSize.SetValue(tmp, fontSize);
                if (_pAlignment != null) _pAlignment.SetValue(tmp, Enum.Parse(_pAlignment.PropertyType, "Center"));
                // Word wrapping is left at the component default here, unlike in CreateMarker.
                if (_pRaycast != null) _pRaycast.SetValue(tmp, false);

                return tmp;
            }
            catch (Exception e) { EclipseFixesPlugin.Logger?.LogWarning("CreateStyledLabel: " + e); return null; }
        }

        // ── Synergy multiplier resolution ──────────────────────────────────────────────
        // Cached closed generic ClassSynergy methods for weapon and blood stat types.
        static MethodInfo _weaponCall, _bloodCall;
    }
}
