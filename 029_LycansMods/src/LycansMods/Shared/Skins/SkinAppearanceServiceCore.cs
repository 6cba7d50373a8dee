/*
 * Replaces a player's in-game model with a prefab loaded from an asset bundle, keeping one
 * replacement per player index and holding it in place frame after frame. Applying a skin hides
 * the game's target renderer and puts the prefab under the player transform. It then fits the
 * prefab's scale and foot height to the target's bounds, moves its materials onto a shader that
 * can render, can drive its Animator from the game's animator, and can tint it with a per-colour
 * texture. Per-player data lives in _states, _wanted records the players who asked for a skin so
 * Tick can retry them, and _failedUntil holds back players whose skin just failed. Tick must run
 * regularly to retry, hide the game renderer again and resync transforms and animator parameters,
 * while LateTick copies bust bone rotations and reverting restores the saved renderer settings and
 * camera offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LycansMods.Shared.Skins
{
    internal sealed class SkinAppearanceServiceCore
    {
        /// <summary>
        /// Upper-body humanoid bones whose local rotations LateTick copies from the game animator
        /// onto the skin animator, so the skin's torso and head follow the game pose even where the
        /// two controllers differ.
        /// </summary>
        private static readonly HumanBodyBones[] BustBones =
        {
            HumanBodyBones.Spine,
            HumanBodyBones.Chest,
            HumanBodyBones.UpperChest,
            HumanBodyBones.Neck,
            HumanBodyBones.Head
        };

        // Noms de la propriété d'albédo couramment testés sur les shaders URP/Lit.
        private static readonly string[] AlbedoPropertyNames =
        {
            "_BaseMap",
            "_MainTex",
            "_BaseColorMap",
            "_AlbedoMap",
            "_Albedo",
            "_DiffuseMap",
            "_Diffuse",
            "_BaseTexture",
            "_Texture"
        };

        /// <summary>
        /// Seconds during which a player whose skin proved unusable, or threw, is kept on the base
        /// appearance before ApplyPlayerAppearance may try again.
        /// </summary>
        private const float RetryDelay = 10f;

        private readonly string _logTag;
        private readonly string _bundlePath;
        /// <summary>
        /// Extra factor applied to the measured height ratio in ConfigureReplacementTransform; the
        /// default 0.82 makes a skin of equal bounds height come out at 82% of the target height.
        /// </summary>
        private readonly float _visualScaleMultiplier;
        /// <summary>
        /// Calibration presets copied into every new state as the starting manual scale, position
        /// and camera offsets; a scale of one and zero offsets leave the fitted transform
        /// unchanged.
        /// </summary>
        private readonly Vector3 _calibratedScaleMultiplier;
        private readonly Vector3 _calibratedPositionOffset;
        private readonly Vector3 _calibratedCameraOffset;
        private readonly string _colorTextureBundlePath;
        /// <summary>
        /// Format strings tried in order with the colour index as argument {0}; the first one
        /// naming an existing texture in the colour bundle wins.
        /// </summary>
        private readonly string[] _colorTextureAssetNameFormats;
        /// <summary>
        /// Format for a colour texture read straight from disk; when set, it is tried before the
        /// colour bundle.
        /// </summary>
        private readonly string _colorTextureFilePathFormat;
        private readonly Func<PlayerController, SkinnedMeshRenderer> _targetRendererSelector;
        private readonly Func<PlayerController, Animator> _sourceAnimatorSelector;
        /// <summary>
        /// When true, skin and target bounds are measured through each skinned renderer's root bone
        /// instead of its own transform.
        /// </summary>
        private readonly bool _useRootBoneBounds;
        /// <summary>
        /// When true, the skin's materials are rebuilt as copies of the game renderer's first
        /// material instead of having their shader swapped.
        /// </summary>
        private readonly bool _useTargetMaterialAsBase;
        /// <summary>
        /// Only successful loads are cached, keyed by colour index, so a missing colour is looked
        /// up again on each call.
        /// </summary>
        private readonly Dictionary<int, Texture2D> _colorTextureCache = new Dictionary<int, Texture2D>();
        /// <summary>
        /// One entry per player whose replacement is currently applied; an entry exists only after
        /// ApplyPlayerAppearanceUnsafe has hidden the game renderer, and RevertPlayerAppearance
        /// removes it.
        /// </summary>
        private readonly Dictionary<int, PlayerAppearanceState> _states = new Dictionary<int, PlayerAppearanceState>();

        // Joueurs dont le skin est voulu, et temporisation des retentatives après un échec.
        private readonly HashSet<int> _wanted = new HashSet<int>();
        /// <summary>
        /// Per-player Time.time before which a new apply attempt is refused; it is only cleared by
        /// a successful apply.
        /// </summary>
        private readonly Dictionary<int, float> _failedUntil = new Dictionary<int, float>();
        /// <summary>
        /// Time.time of the next pass of RetryWanted, which limits retries to one every half second
        /// for all players together.
        /// </summary>
        private float _nextRetry;

        // Instance en cours de création, détruite si l'application du skin échoue.
        private GameObject _pendingInstance;

        /// <summary>
        /// Only the bundle path and the three calibration vectors are required; a null
        /// texture-format list becomes the single format "Color_{0}", and null selectors fall back
        /// to the player's villager renderer and villager animator.
        /// </summary>
        public SkinAppearanceServiceCore(
            string logTag,
            string bundlePath,
            Vector3 calibratedScaleMultiplier,
            Vector3 calibratedPositionOffset,
            Vector3 calibratedCameraOffset,
            float visualScaleMultiplier = 0.82f,
            string colorTextureBundlePath = null,
            string[] colorTextureAssetNameFormats = null,
            string colorTextureFilePathFormat = null,
            Func<PlayerController, SkinnedMeshRenderer> targetRendererSelector = null,
            Func<PlayerController, Animator> sourceAnimatorSelector = null,
            bool useRootBoneBounds = false,
            bool useTargetMaterialAsBase = false)
        {
            _logTag = logTag;
            _bundlePath = bundlePath;
            _calibratedScaleMultiplier = calibratedScaleMultiplier;
            _calibratedPositionOffset = calibratedPositionOffset;
            _calibratedCameraOffset = calibratedCameraOffset;
            _visualScaleMultiplier = visualScaleMultiplier;
            _colorTextureBundlePath = colorTextureBundlePath;
            _colorTextureAssetNameFormats = colorTextureAssetNameFormats ?? new[] { "Color_{0}" };
            _colorTextureFilePathFormat = colorTextureFilePathFormat;
            _targetRendererSelector = targetRendererSelector ?? (p => p.villagerMeshRenderer);
            _sourceAnimatorSelector = sourceAnimatorSelector ?? (p => p.villagerAnimator);
            _useRootBoneBounds = useRootBoneBounds;
            _useTargetMaterialAsBase = useTargetMaterialAsBase;
        }

        /// <summary>
        /// All renderer lookups go through here so a configured selector can target another
        /// renderer of the player, and a null player never reaches the selector.
        /// </summary>
        private SkinnedMeshRenderer GetTargetRenderer(PlayerController target)
        {
            if (target == null)
                return null;

            return _targetRendererSelector(target);
        }

        /// <summary>
        /// Same null guard as GetTargetRenderer, for the animator that drives the skin through the
        /// animator bridge.
        /// </summary>
        private Animator GetSourceAnimator(PlayerController target)
        {
            if (target == null)
                return null;

            return _sourceAnimatorSelector(target);
        }

        // Une demande est rejouée à chaque tick tant que le remplacement n'a pas pu s'appliquer
        // (ex: rendu non encore initialisé au premier affichage).
        public void SetPlayerAppearance(int playerIndex, bool enabled)
        {
            // Recording the wish before the attempt is what lets Tick retry it when the first
            // apply returns false; disabling drops the wish first so no retry brings the skin back
            // after the revert.
            if (enabled)
            {
                _wanted.Add(playerIndex);
                ApplyPlayerAppearance(playerIndex);
            }
            else
            {
                _wanted.Remove(playerIndex);
                RevertPlayerAppearance(playerIndex);
            }
        }

        /// <summary>
        /// Called from Tick; retries every wanted player without a state, at most every 0.5 s, and
        /// only once that player's renderer can be found, so a missing player just waits.
        /// </summary>
        private void RetryWanted()
        {
            // With nothing wanted, or before the half-second throttle expires, no player lookup is
            // done at all.
            if (_wanted.Count == 0 || Time.time < _nextRetry)
                return;

            _nextRetry = Time.time + 0.5f;

            // Un joueur sans rendu cible reste dans _wanted : le skin est rejoué
            // dès que son rendu est de nouveau disponible.
            foreach (var playerIndex in _wanted.ToList())
            {
                if (_states.ContainsKey(playerIndex))
                    continue;

                if (GetTargetRenderer(GetPlayerByIndex(playerIndex)) != null)
                    ApplyPlayerAppearance(playerIndex);
            }
        }

        public bool IsAppliedForPlayer(int playerIndex)
        {
            return _states.ContainsKey(playerIndex);
        }

        /// <summary>
        /// Returns a new array each time, so callers may keep or change it without touching
        /// _states.
        /// </summary>
        public int[] GetAppliedPlayerIndices()
        {
            if (_states.Count == 0)
                return new int[0];
            return _states.Keys.ToArray();
        }

        /// <summary>
        /// Null when no skin is applied or when the prefab had no Animator under it.
        /// </summary>
        public Animator GetSkinAnimator(int playerIndex)
        {
            if (_states.TryGetValue(playerIndex, out var state))
                return state.SkinAnimator;
            return null;
        }

        /// <summary>
        /// Returns true only when a state was stored and its instance has at least one renderer
        /// with a mesh and a material whose shader is supported; a plain false from the unsafe
        /// step, such as a missing renderer or prefab, returns before any fallback and sets no
        /// hold-back.
        /// </summary>
        private bool ApplyPlayerAppearance(int playerIndex)
        {
            // Échec récent pour ce joueur : on garde l'apparence de base le temps de la temporisation
            // (le tick réessaiera ensuite), au lieu de recommencer toutes les 0.5s.
            if (_failedUntil.TryGetValue(playerIndex, out var retryAt) && Time.time < retryAt)
                return false;

            // Cleared so that FallBackToDefault only destroys an instance created during this
            // attempt.
            _pendingInstance = null;
            try
            {
                if (!ApplyPlayerAppearanceUnsafe(playerIndex))
                    return false;

                // On vérifie que l'instance appliquée peut effectivement rendre quelque chose.
                if (_states.TryGetValue(playerIndex, out var applied) &&
                    HasDrawableRenderer(applied.SkinInstance))
                {
                    _failedUntil.Remove(playerIndex);
                    return true;
                }

                Log.Warning($"[{_logTag}] Skin sans mesh ni matériau affichable pour le joueur {playerIndex} : apparence de base.");
            }
            catch (Exception ex)
            {
                Log.Error($"[{_logTag}] Échec du skin pour le joueur {playerIndex} : {ex.Message} — apparence de base.");
            }

            // Ce joueur repart en apparence de base sur un échec avéré ; les autres cas
            // (ex: rendu non prêt au premier affichage) ne sont pas temporisés.
            FallBackToDefault(playerIndex);
            // The hold-back starts here only after a real failure; for example, a failure at
            // Time.time 42 refuses further attempts until 52, after which the next RetryWanted
            // pass tries again.
            _failedUntil[playerIndex] = Time.time + RetryDelay;
            return false;
        }

        /// <summary>
        /// Returns a player to the game's own model after a failed apply or tick, and also destroys
        /// an instance that was created during the apply but never stored in a state.
        /// </summary>
        private void FallBackToDefault(int playerIndex)
        {
            try
            {
                // The normal path: restores mesh, materials, renderer flags and camera offset,
                // then destroys the instance and drops the state.
                RevertPlayerAppearance(playerIndex);
            }
            catch (Exception ex)
            {
                Log.Error($"[{_logTag}] Retrait du skin du joueur {playerIndex} : {ex.Message}");
                // Restauration partielle si le retrait a échoué : on ne laisse pas la créature invisible.
                if (_states.TryGetValue(playerIndex, out var state) && state.SkinInstance != null)
                    Object.Destroy(state.SkinInstance);
                _states.Remove(playerIndex);

                var player = GetPlayerByIndex(playerIndex);
                var rendererToFallback = GetTargetRenderer(player);
                if (rendererToFallback != null)
                {
                    // For the game's wolf or villager renderer, visibility follows the player's
                    // current form rather than a saved flag; any other renderer is switched on.
                    rendererToFallback.enabled = ExpectedRendererEnabled(player, rendererToFallback, true);
                    rendererToFallback.shadowCastingMode = ShadowCastingMode.On;
                    rendererToFallback.receiveShadows = true;
                }
            }

            // The pending instance is destroyed only if no state owns it; if the apply got as far
            // as storing the state, the revert above has already destroyed it.
            if (_pendingInstance != null &&
                !_states.Values.Any(st => st.SkinInstance == _pendingInstance))
                Object.Destroy(_pendingInstance);
            _pendingInstance = null;
        }

        // Le prefab a-t-il un sous-objet pourvu d'un mesh et d'un matériau au shader exécutable ?
        // Filtre statique uniquement.
        private static bool HasDrawableRenderer(GameObject instance)
        {
            if (instance == null)
                return false;

            // The true argument includes inactive children, so a prefab whose mesh sits on a
            // disabled child still counts as drawable.
            var renderers = instance.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                // Skinné : mesh sérialisé. Statique : mesh du MeshFilter.
                var hasMesh = renderer is SkinnedMeshRenderer smr
                    ? smr.sharedMesh != null
                    : renderer.GetComponent<MeshFilter>()?.sharedMesh != null;
                if (!hasMesh)
                    continue;

                // One usable material on one meshed renderer is enough; a renderer whose materials
                // are all null or use unsupported shaders is skipped.
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    if (material != null && material.shader != null && material.shader.isSupported)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds and stores the replacement: it validates the renderer and prefab, saves the game
        /// renderer's settings, instantiates and fits the prefab, fixes its materials and animator,
        /// then hides the game renderer. Exceptions are left to ApplyPlayerAppearance.
        /// </summary>
        private bool ApplyPlayerAppearanceUnsafe(int playerIndex)
        {
            var player = GetPlayerByIndex(playerIndex);
            var targetRenderer = GetTargetRenderer(player);
            if (targetRenderer == null)
            {
                Log.Warning($"[{_logTag}] Apply skipped: target renderer unavailable for player {playerIndex}");
                return false;
            }

            // The bundle's first GameObject is used as the prefab; it is read again on each apply.
            var replacementPrefab = SkinFiles.FirstAsset<GameObject>(_bundlePath);
            if (replacementPrefab == null)
            {
                Log.Warning($"[{_logTag}] Skin prefab not found in bundle");
                return false;
            }

            // The prefab must have a skinned or plain mesh renderer somewhere under it, or nothing
            // is instantiated.
            var sourceRenderer = FindBestRenderer(replacementPrefab);
            if (sourceRenderer == null)
            {
                Log.Warning($"[{_logTag}] Could not find SkinnedMeshRenderer or MeshRenderer on skin prefab");
                return false;
            }

            // A second apply replaces the first; reverting before capturing the original settings
            // makes sure the saved values are the game's own, not the hidden state left by the
            // earlier skin.
            if (_states.ContainsKey(playerIndex))
                RevertPlayerAppearance(playerIndex);

            var state = new PlayerAppearanceState
            {
                OriginalMesh = targetRenderer.sharedMesh,
                OriginalMaterials = targetRenderer.sharedMaterials,
                OriginalRendererEnabled = targetRenderer.enabled,
                OriginalShadowCastingMode = targetRenderer.shadowCastingMode,
                OriginalReceiveShadows = targetRenderer.receiveShadows,
                SkinAnchor = player.transform,
                SkinLocalPosition = Vector3.zero,
                SkinLocalRotation = Quaternion.identity,
                SkinLocalScale = Vector3.one,
                SourceAnimator = GetSourceAnimator(player),
                SkinAnimator = null,
                AnimatorBridgeActive = false
            };

            state.SkinInstance = Object.Instantiate(replacementPrefab);
            // Recorded right after instantiation so FallBackToDefault can destroy the object if a
            // later step throws before the state is stored.
            _pendingInstance = state.SkinInstance;
            if (state.SkinInstance == null)
            {
                Log.Warning($"[{_logTag}] Failed to instantiate skin prefab");
                return false;
            }

            state.SkinInstance.name = $"{_logTag}Replacement_{playerIndex}";

            // Un prefab de skin peut embarquer ses propres colliders/rigidbodies : on les retire.
            var skinColliders = state.SkinInstance.GetComponentsInChildren<Collider>(true);
            var skinRigidbodies = state.SkinInstance.GetComponentsInChildren<Rigidbody>(true);
            foreach (var col in skinColliders)
                Object.Destroy(col);
            foreach (var rb in skinRigidbodies)
                Object.Destroy(rb);
            if (skinColliders.Length > 0)
                Log.Info($"[{_logTag}] {skinColliders.Length} collider(s) retiré(s) du skin.");

            state.SkinInstance.SetActive(true);
            // Taking the game renderer's layer makes the skin culled and lit by cameras the same
            // way as the model it replaces.
            SetLayerRecursively(state.SkinInstance.transform, targetRenderer.gameObject.layer);
            // The bounds are measured before parenting, while the instance still has the prefab's
            // own world transform; the computed local values are then applied under the anchor.
            ConfigureReplacementTransform(targetRenderer, state.SkinInstance, state.SkinAnchor, state);
            state.SkinInstance.transform.SetParent(state.SkinAnchor, false);
            state.SkinInstance.transform.localPosition = state.SkinLocalPosition;
            state.SkinInstance.transform.localRotation = state.SkinLocalRotation;
            state.SkinInstance.transform.localScale = state.SkinLocalScale;
            // Le material du mod n'est pas un replacement visuel fiable; on reste robuste sur le shader du jeu.
            RemapMaterialsToVisibleShader(
                state.SkinInstance,
                _useTargetMaterialAsBase ? targetRenderer.sharedMaterial : null);
            EnsureRenderersEnabled(state.SkinInstance);
            ConfigureAnimatorBridge(player, state.SkinInstance, state);

            targetRenderer.shadowCastingMode = ShadowCastingMode.Off;
            targetRenderer.receiveShadows = false;
            targetRenderer.enabled = false;

            // Stored only after the game renderer is hidden, so a revert or fallback from here on
            // restores it; an exception before this line leaves no state, and only the pending
            // instance is destroyed.
            _states[playerIndex] = state;
            // Activation après le masquage du mesh d'origine, selon que celui-ci est actif dans la hiérarchie.
            var shouldBeActive = targetRenderer.gameObject.activeInHierarchy;
            state.SkinInstance.SetActive(shouldBeActive);
            if (shouldBeActive)
                ApplyCameraOffset(player, state);

            // Tints the new instance with the player's current colour; this does nothing when no
            // colour texture source is configured.
            ApplyColorIndex(playerIndex, PlayerColors.Get(player));

            Log.Info($"[{_logTag}] Skin replacement applied for player {playerIndex}");
            return true;
        }

        /// <summary>
        /// Can also be called from outside when a player's colour changes; each call sets the
        /// colour texture on both _BaseMap and _MainTex of every material the skin's renderers
        /// have.
        /// </summary>
        public void ApplyColorIndex(int playerIndex, int colorIndex)
        {
            // Les textures de couleur sont facultatives : sans source de texture configurée,
            // on applique juste le skin de base.
            if (string.IsNullOrEmpty(_colorTextureBundlePath) && string.IsNullOrEmpty(_colorTextureFilePathFormat))
                return;

            // A player without an applied skin is ignored, so a colour change that arrives before
            // the skin exists has no effect until ApplyPlayerAppearanceUnsafe calls this again.
            if (!_states.TryGetValue(playerIndex, out var state) || state.SkinInstance == null)
                return;

            var tintTexture = LoadColorTexture(colorIndex);
            if (tintTexture == null)
            {
                Log.Info($"[{_logTag}] No color texture configured for index {colorIndex}");
                return;
            }

            var renderers = state.SkinInstance.GetComponentsInChildren<Renderer>(true);
            for (var i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (renderer == null)
                    continue;

                // Renderer.materials returns per-renderer instances, and the array is assigned
                // back after editing so each renderer keeps the tinted copies.
                var materials = renderer.materials;
                for (var j = 0; j < materials.Length; j++)
                {
                    var material = materials[j];
                    if (material == null)
                        continue;

                    if (material.HasProperty("_BaseMap"))
                        material.SetTexture("_BaseMap", tintTexture);
                    if (material.HasProperty("_MainTex"))
                        material.SetTexture("_MainTex", tintTexture);
                }

                renderer.materials = materials;
            }
        }

        /// <summary>
        /// Resolution order is cache, then the disk file, then each bundle asset name format; for
        /// index 3 and the default format the asset looked up is "Color_3".
        /// </summary>
        private Texture2D LoadColorTexture(int colorIndex)
        {
            // The null check also covers a cached texture that has since been destroyed, which
            // Unity compares as null, so it is loaded again.
            if (_colorTextureCache.TryGetValue(colorIndex, out var cached) && cached != null)
                return cached;

            // Source fichier configurée : lue telle quelle, hors bundle.
            var fromFile = LoadColorTextureFromFile(colorIndex);
            if (fromFile != null)
            {
                _colorTextureCache[colorIndex] = fromFile;
                return fromFile;
            }

            // The bundle is only searched when its path resolves to an existing file through
            // ResolveRelativeFilePath.
            if (string.IsNullOrEmpty(_colorTextureBundlePath) || string.IsNullOrEmpty(ResolveRelativeFilePath(_colorTextureBundlePath)))
                return null;

            for (var i = 0; i < _colorTextureAssetNameFormats.Length; i++)
            {
                var format = _colorTextureAssetNameFormats[i];
                // Blank entries in the format list are skipped, so a list that only holds blanks
                // simply yields null.
                if (string.IsNullOrWhiteSpace(format))
                    continue;

                var assetName = string.Format(format, colorIndex);
                var texture = SkinFiles.Asset<Texture2D>(_colorTextureBundlePath, assetName);
                if (texture != null)
                {
                    _colorTextureCache[colorIndex] = texture;
                    return texture;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the file for this colour index and decodes it into a new texture; returns null on
        /// a blank format, an unresolved path, a decoding failure or an I/O exception, logging the
        /// last two.
        /// </summary>
        private Texture2D LoadColorTextureFromFile(int colorIndex)
        {
            if (string.IsNullOrWhiteSpace(_colorTextureFilePathFormat))
                return null;

            var relativePath = ResolveRelativeFilePath(string.Format(_colorTextureFilePathFormat, colorIndex));
            if (string.IsNullOrWhiteSpace(relativePath))
                return null;

            try
            {
                var bytes = File.ReadAllBytes(relativePath);
                // The 2x2 size is only a placeholder: LoadImage resizes the texture to the decoded
                // image.
                var texture = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(texture, bytes))
                {
                    // A failed decode leaves an empty texture that would only leak, so it is
                    // destroyed before returning.
                    Object.Destroy(texture);
                    Log.Warning($"[{_logTag}] Failed to decode texture file: {relativePath}");
                    return null;
                }

                texture.name = Path.GetFileNameWithoutExtension(relativePath);
                return texture;
            }
            catch (Exception ex)
            {
                Log.Warning($"[{_logTag}] Failed to load texture file: {relativePath} ({ex.Message})");
                return null;
            }
        }

        // Résout un chemin vers un fichier disque : chemin absolu existant, sinon résolution
        // par ModFiles, sinon relatif au dossier de l'application.
        private static string ResolveRelativeFilePath(string relativePath)
        {
            // A rooted path that does not exist is not rejected here; it still goes to ModFiles
            // and then to the application folder.
            if (Path.IsPathRooted(relativePath) && File.Exists(relativePath))
                return Path.GetFullPath(relativePath);
            var located = ModFiles.Resolve(relativePath);
            if (located == null)
            {
                // Last resort: the path combined with the application's base directory, kept only
                // if that file exists, otherwise null is returned.
                var fallback = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath);
                if (!File.Exists(fallback))
                    return null;
                located = Path.GetFullPath(fallback);
            }

            return located;
        }

        /// <summary>
        /// For the game's wolf renderer the answer is IsWolf, for the villager renderer it is the
        /// opposite, and for any other renderer or a null player it is the given fallback.
        /// </summary>
        private static bool ExpectedRendererEnabled(PlayerController player, Renderer renderer, bool fallback)
        {
            if (player == null)
                return fallback;

            if (renderer == player.wolfMeshRenderer)
                return player.IsWolf;
            if (renderer == player.villagerMeshRenderer)
                return !player.IsWolf;

            return fallback;
        }

        /// <summary>
        /// Undoes an applied skin; it does nothing when the player has no state, and when the
        /// player or its renderer is gone it still reverts the camera offset, destroys the instance
        /// and drops the state.
        /// </summary>
        private void RevertPlayerAppearance(int playerIndex)
        {
            if (!_states.TryGetValue(playerIndex, out var state))
                return;

            var player = GetPlayerByIndex(playerIndex);
            var targetRenderer = GetTargetRenderer(player);
            if (targetRenderer != null)
            {
                // Null or empty saved values are not written back, so a renderer that had no mesh
                // or materials at apply time keeps whatever it has now.
                if (state.OriginalMesh != null)
                    targetRenderer.sharedMesh = state.OriginalMesh;

                if (state.OriginalMaterials != null && state.OriginalMaterials.Length > 0)
                    targetRenderer.sharedMaterials = state.OriginalMaterials;

                // Uses the player's current form instead of the flag saved at apply time, so a
                // player who changed form while skinned gets the renderer that matches the new
                // form.
                targetRenderer.enabled = ExpectedRendererEnabled(player, targetRenderer, state.OriginalRendererEnabled);
                targetRenderer.shadowCastingMode = state.OriginalShadowCastingMode;
                targetRenderer.receiveShadows = state.OriginalReceiveShadows;
            }

            RevertCameraOffset(player, state);

            if (state.SkinInstance != null)
            {
                Object.Destroy(state.SkinInstance);
                state.SkinInstance = null;
            }

            _states.Remove(playerIndex);
            Log.Info($"[{_logTag}] Skin replacement reverted for player {playerIndex}");
        }

        /// <summary>
        /// Runs the retry pass, then keeps each applied skin in place; players whose tick fails or
        /// throws are returned to the base appearance.
        /// </summary>
        public void Tick()
        {
            RetryWanted();

            if (_states.Count == 0)
                return;

            // Fallbacks are gathered and run after the loop because FallBackToDefault removes
            // entries from _states, which would break the enumeration.
            var toFallback = new List<int>();
            foreach (var kv in _states)
            {
                var playerIndex = kv.Key;
                var state = kv.Value;
                try
                {
                    if (!TickPlayer(playerIndex, state))
                        toFallback.Add(playerIndex);
                }
                catch (Exception ex)
                {
                    // Une erreur dans ce tick ne doit pas interrompre les autres joueurs :
                    // on repasse ce joueur sur son apparence de base, le tick réessaiera.
                    Log.Error($"[{_logTag}] Skin du joueur {playerIndex} : {ex.Message} — apparence de base.");
                    toFallback.Add(playerIndex);
                    // Unlike a plain false from TickPlayer, an exception also starts the
                    // hold-back, so the skin is not rebuilt for RetryDelay seconds.
                    _failedUntil[playerIndex] = Time.time + RetryDelay;
                }
            }

            for (var i = 0; i < toFallback.Count; i++)
                FallBackToDefault(toFallback[i]);
        }

        // false : on demande le retour en apparence de base pour ce joueur.
        private bool TickPlayer(int playerIndex, PlayerAppearanceState state)
        {
            var player = GetPlayerByIndex(playerIndex);
            if (player == null || state.SkinInstance == null)
                return false;

            // The anchor transform can be destroyed while the state lives; it is then taken again
            // from the player.
            if (state.SkinAnchor == null)
                state.SkinAnchor = player.transform;

            var targetRenderer = GetTargetRenderer(player);
            // The game can re-enable its own renderer, for example on a form change, so it is
            // hidden again on every tick while the skin is applied, unless the calibration shows it.
            if (targetRenderer != null && targetRenderer.enabled && !state.OriginalShown)
            {
                targetRenderer.enabled = false;
                targetRenderer.shadowCastingMode = ShadowCastingMode.Off;
                targetRenderer.receiveShadows = false;
            }

            // Re-parents the skin if something moved it, then writes the calibrated local
            // transform again on every tick so outside changes never last.
            if (state.SkinInstance.transform.parent != state.SkinAnchor)
                state.SkinInstance.transform.SetParent(state.SkinAnchor, false);

            state.SkinInstance.transform.localPosition = state.SkinLocalPosition;
            state.SkinInstance.transform.localRotation = state.SkinLocalRotation;
            state.SkinInstance.transform.localScale = state.SkinLocalScale;
            SyncAnimatorBridge(state);
            // The camera offset is only kept up while the skin is active, matching
            // SetReplacementVisible, which adds it on show and removes it on hide.
            if (state.SkinInstance.activeSelf)
            {
                MaintainCameraOffset(player, state);
            }
            return true;
        }

        /// <summary>
        /// Overwrites the skin animator's rotation of each bust bone with the game animator's, so
        /// it has to run after both animators have been evaluated for the frame to show the copied
        /// pose.
        /// </summary>
        public void LateTick()
        {
            if (_states.Count == 0)
                return;

            foreach (var state in _states.Values)
            {
                // Only bridged skins, whose rigs passed IsAnimatorRetargetCompatible, get the bone
                // copy; a skin kept on its own animation is left alone.
                if (!state.AnimatorBridgeActive || state.SourceAnimator == null || state.SkinAnimator == null)
                    continue;

                for (var i = 0; i < BustBones.Length; i++)
                {
                    var sourceBone = state.SourceAnimator.GetBoneTransform(BustBones[i]);
                    var targetBone = state.SkinAnimator.GetBoneTransform(BustBones[i]);
                    // A bone the avatar does not map, such as a missing UpperChest, is skipped
                    // without stopping the others.
                    if (sourceBone == null || targetBone == null)
                        continue;

                    targetBone.localRotation = sourceBone.localRotation;
                }
            }
        }

        public void SetReplacementVisible(int playerIndex, bool visible)
        {
            if (!_states.TryGetValue(playerIndex, out var state) || state.SkinInstance == null)
                return;

            // The camera offset is added or removed only when the active state really changes, so
            // showing an already shown skin never adds the offset twice.
            var wasActive = state.SkinInstance.activeSelf;
            state.SkinInstance.SetActive(visible);
            if (visible == wasActive)
                return;

            var player = GetPlayerByIndex(playerIndex);
            if (visible)
            {
                ApplyCameraOffset(player, state);
            }
            else
            {
                RevertCameraOffset(player, state);
            }
        }

        /// <summary>
        /// Adds the manual camera offset to the local player's camera anchor and records it as
        /// applied; other players and a zero offset change nothing.
        /// </summary>
        private static void ApplyCameraOffset(PlayerController target, PlayerAppearanceState state)
        {
            if (target == null || target != PlayerController.Local || target.cameraAnchorPoint == null)
                return;
            if (state.ManualCameraOffset == Vector3.zero)
                return;

            target.cameraAnchorPoint.localPosition += state.ManualCameraOffset;
            state.AppliedCameraOffset = state.ManualCameraOffset;
        }

        // Garde l'offset appliqué aligné sur le cameraOffset en cours : si le jeu repositionne le point
        // d'ancrage caméra, on rebase sur la nouvelle valeur de base pour ne pas accumuler l'offset
        // à chaque frame ni le perdre.
        private static void MaintainCameraOffset(PlayerController target, PlayerAppearanceState state)
        {
            if (target == null || target != PlayerController.Local || target.cameraAnchorPoint == null)
                return;

            var currentBase = target.cameraAnchorPoint.localPosition - state.AppliedCameraOffset;
            target.cameraAnchorPoint.localPosition = currentBase + state.ManualCameraOffset;
            state.AppliedCameraOffset = state.ManualCameraOffset;
        }

        /// <summary>
        /// Removes exactly what was recorded as applied and resets it to zero, so calling it twice
        /// removes the offset only once; unlike the apply, it does not check for the local player.
        /// </summary>
        private static void RevertCameraOffset(PlayerController target, PlayerAppearanceState state)
        {
            if (target == null || target.cameraAnchorPoint == null || state.AppliedCameraOffset == Vector3.zero)
                return;

            target.cameraAnchorPoint.localPosition -= state.AppliedCameraOffset;
            state.AppliedCameraOffset = Vector3.zero;
        }

        /// <summary>
        /// Drops the wish and the skin of the local player, which also takes its camera offset off.
        /// </summary>
        public void RevertLocalPlayer()
        {
            var localPlayer = PlayerController.Local;
            if (localPlayer == null)
                return;

            SetPlayerAppearance(localPlayer.Index, false);
        }

        public void CycleProxyShader()
        {
            // Pas de scanner d'essai ici. Le remplacement visuel passe par des shaders URP explicites.
            // Le texte reste pour compatibilité avec l'UI existante.
            Log.Info($"[{_logTag}] Shader scan disabled in clean replacement mode");
        }

        public void CycleTargetMaterial()
        {
            // Pas de cycle de material d'essai ici. On reste sur un remplacement explicite.
            Log.Info($"[{_logTag}] Material cycle disabled in clean replacement mode");
        }

        /// <summary>
        /// Each lookup goes through PlayerLookup, so a player who is gone yields null, and every
        /// caller here checks for that.
        /// </summary>
        private static PlayerController GetPlayerByIndex(int playerIndex)
        {
            return PlayerLookup.ByIndex(playerIndex);
        }

        /// <summary>
        /// Skinned renderers are preferred; otherwise the first mesh renderer is taken, inactive
        /// children included; only the first match of each kind is looked at.
        /// </summary>
        private static Renderer FindBestRenderer(GameObject sourcePrefab)
        {
            var skinned = sourcePrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skinned != null && skinned.Length > 0)
                return skinned[0];

            var meshRenderers = sourcePrefab.GetComponentsInChildren<MeshRenderer>(true);
            if (meshRenderers != null && meshRenderers.Length > 0)
                return meshRenderers[0];

            return null;
        }

        /// <summary>
        /// Sets the layer on the root and on every descendant, depth first.
        /// </summary>
        private static void SetLayerRecursively(Transform root, int layer)
        {
            if (root == null)
                return;

            root.gameObject.layer = layer;
            for (var i = 0; i < root.childCount; i++)
                SetLayerRecursively(root.GetChild(i), layer);
        }

        /// <summary>
        /// Turns every renderer under the root on with shadows; renderers on inactive children are
        /// switched on too, but still only draw once their GameObject is active.
        /// </summary>
        private static void EnsureRenderersEnabled(GameObject root)
        {
            if (root == null)
                return;

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            for (var i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null)
                    continue;

                renderers[i].enabled = true;
                renderers[i].shadowCastingMode = ShadowCastingMode.On;
                renderers[i].receiveShadows = true;
            }
        }

        /// <summary>
        /// In base-material mode each material becomes a copy of the game material with a white
        /// tint and the prefab's albedo texture. Otherwise the material keeps its object but gets
        /// the first shader found among URP Lit, URP Simple Lit and Standard, with its texture and
        /// colour carried over.
        /// </summary>
        private void RemapMaterialsToVisibleShader(GameObject root, Material baseMaterial)
        {
            if (root == null)
                return;

            var urpLit = Shader.Find("Universal Render Pipeline/Lit");
            var simpleLit = Shader.Find("Universal Render Pipeline/Simple Lit");
            var standard = Shader.Find("Standard");
            var replacementShader = urpLit != null ? urpLit
                : simpleLit != null ? simpleLit
                : standard;

            // Without any of the three shaders the swap mode has nothing to use, but base-material
            // mode still works, so the method only stops when both are missing.
            if (replacementShader == null && baseMaterial == null)
            {
                Log.Warning($"[{_logTag}] No compatible shader found for skin remap");
                return;
            }

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            var total = 0;
            var withTexture = 0;

            for (var i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (renderer == null)
                    continue;

                // Per-renderer material instances are edited and assigned back, so the prefab
                // asset's shared materials stay as they were.
                var materials = renderer.materials;
                for (var j = 0; j < materials.Length; j++)
                {
                    var material = materials[j];
                    if (material == null)
                        continue;

                    total++;
                    var texture = FindAlbedoTexture(material);
                    if (texture != null)
                        withTexture++;

                    if (baseMaterial != null)
                    {
                        // Copie du material du jeu, portant la texture du prefab quand elle a été trouvée.
                        var remapped = new Material(baseMaterial);
                        remapped.name = $"{material.name} ({_logTag})";
                        // The game material's tint is set to white so that the prefab texture
                        // shows its own colours instead of being multiplied by the game's colour.
                        if (remapped.HasProperty("_BaseColor"))
                            remapped.SetColor("_BaseColor", Color.white);
                        if (remapped.HasProperty("_Color"))
                            remapped.SetColor("_Color", Color.white);
                        if (texture != null)
                        {
                            if (remapped.HasProperty("_BaseMap"))
                                remapped.SetTexture("_BaseMap", texture);
                            if (remapped.HasProperty("_MainTex"))
                                remapped.SetTexture("_MainTex", texture);
                            remapped.mainTexture = texture;
                        }

                        materials[j] = remapped;
                        continue;
                    }

                    // The colour is read before the shader changes, because the new shader can
                    // reset or lack the old property; _BaseColor is preferred over _Color.
                    var color = Color.white;
                    if (material.HasProperty("_BaseColor"))
                        color = material.GetColor("_BaseColor");
                    else if (material.HasProperty("_Color"))
                        color = material.GetColor("_Color");

                    // With no base material, reaching here means replacementShader is not null,
                    // because of the early return above.
                    material.shader = replacementShader;
                    if (texture != null)
                    {
                        if (material.HasProperty("_BaseMap"))
                            material.SetTexture("_BaseMap", texture);
                        if (material.HasProperty("_MainTex"))
                            material.SetTexture("_MainTex", texture);
                    }

                    if (material.HasProperty("_BaseColor"))
                        material.SetColor("_BaseColor", color);
                    if (material.HasProperty("_Color"))
                        material.SetColor("_Color", color);

                    materials[j] = material;
                }

                renderer.materials = materials;
            }

            Log.Info($"[{_logTag}] Materials: {total}" +
                     (baseMaterial != null
                         ? $" rebuilt from game material '{baseMaterial.name}' (shader {baseMaterial.shader.name})"
                         : $" remapped to {(replacementShader != null ? replacementShader.name : "<none>")}") +
                     $", {withTexture} with an albedo texture found");
        }

        /// <summary>
        /// Looks for the prefab material's colour texture: first mainTexture, then the known
        /// property names in order, then any texture property of the shader.
        /// </summary>
        private static Texture FindAlbedoTexture(Material mat)
        {
            if (mat.mainTexture != null)
                return mat.mainTexture;

            for (var i = 0; i < AlbedoPropertyNames.Length; i++)
            {
                var propName = AlbedoPropertyNames[i];
                if (!mat.HasProperty(propName))
                    continue;

                var tex = mat.GetTexture(propName);
                if (tex != null)
                    return tex;
            }

            // Fallback : on parcourt les propriétés du shader en quête d'une texture d'albédo.
            var shader = mat.shader;
            if (shader == null)
                return null;

            Texture firstTexture = null;
            var propCount = shader.GetPropertyCount();
            for (var i = 0; i < propCount; i++)
            {
                if (shader.GetPropertyType(i) != ShaderPropertyType.Texture)
                    continue;

                var tex = mat.GetTexture(shader.GetPropertyNameId(i));
                if (tex == null)
                    continue;

                var propName = shader.GetPropertyName(i).ToLowerInvariant();
                // Texture properties whose lowercase name marks a normal, mask or other non-colour
                // map are never chosen, for example "_MaskMap" or "_BumpMap".
                if (propName.Contains("normal") || propName.Contains("bump") || propName.Contains("mask") ||
                    propName.Contains("metallic") || propName.Contains("smoothness") || propName.Contains("roughness") ||
                    propName.Contains("occlusion") || propName.Contains("height") || propName.Contains("emission"))
                {
                    continue;
                }

                // A name that looks like a colour map is returned at once, for example
                // "_SkinColorTex" through "color"; otherwise the first texture property that is
                // not excluded is kept as the answer.
                if (propName.Contains("base") || propName.Contains("albedo") || propName.Contains("diffuse") ||
                    propName.Contains("main") || propName.Contains("color"))
                {
                    return tex;
                }

                if (firstTexture == null)
                    firstTexture = tex;
            }

            return firstTexture;
        }

        /// <summary>
        /// Fits the instance to the game model: scale is the height ratio times the instance's own
        /// Y scale, and the Y position puts the skin's lowest point on the model's lowest point in
        /// anchor space. The values are stored in the state and then RecomputeManualTransform
        /// applies them.
        /// </summary>
        private void ConfigureReplacementTransform(SkinnedMeshRenderer targetRenderer, GameObject skinRoot, Transform anchor, PlayerAppearanceState state)
        {
            // Reset first so that any early return leaves an identity transform at the anchor
            // instead of leftovers from an earlier fit.
            state.SkinLocalPosition = Vector3.zero;
            state.SkinLocalRotation = Quaternion.identity;
            state.SkinLocalScale = Vector3.one;

            if (targetRenderer == null || skinRoot == null || anchor == null)
                return;

            var skinRenderer = FindBestRenderer(skinRoot);
            if (skinRenderer == null)
                return;

            // Rotation laissée à l'identité : l'orientation vient du prefab lui-même.
            state.SkinLocalRotation = Quaternion.identity;

            if (!TryGetLocalBounds(skinRenderer, out var localBounds))
                return;

            // Local bounds are taken into world space by hand, so the size reflects the chosen
            // matrix rather than Unity's renderer bounds.
            var skinBounds = TransformBounds(localBounds, _useRootBoneBounds ? GetBoundsMatrix(skinRenderer) : skinRenderer.transform.localToWorldMatrix);

            // On utilise la transform du prefab instancié directement (sans reset à identité).
            var skinPivot = skinRoot.transform.position;
            // Floored at 0.0001 so a zero-scaled prefab still gives a positive base scale.
            var skinYScale = Mathf.Max(0.0001f, skinRoot.transform.lossyScale.y);
            var targetBounds = targetRenderer.bounds;
            // Avec les bornes par os racine, les bornes du modèle de jeu sont recalculées à partir
            // de ses bornes locales, comme pour le skin.
            if (_useRootBoneBounds && TryGetLocalBounds(targetRenderer, out var targetLocalBounds))
                targetBounds = TransformBounds(targetLocalBounds, GetBoundsMatrix(targetRenderer));

            var visualTargetHeight = Mathf.Max(0.001f, targetBounds.size.y);
            var skinHeight = Mathf.Max(0.001f, skinBounds.size.y);
            // Worked case: target height 1.8, skin height 2.0 and the default 0.82 give 0.9 * 0.82
            // = 0.738; the result is always kept between 0.15 and 2.
            var heightRatio = Mathf.Clamp((visualTargetHeight / skinHeight) * _visualScaleMultiplier, 0.15f, 2f);

            // Le pied du skin doit atterrir sur le sol du modèle : on prend le bas des bornes
            // du modèle de jeu, exprimé dans l'espace de l'ancre.
            var targetGroundY = targetBounds.min.y;
            // Only the Y of the target's lowest point matters: it is placed under the anchor's own
            // X and Z before conversion, so a horizontal drift of the bounds does not change the
            // foot height.
            var anchorGroundY = anchor.InverseTransformPoint(new Vector3(anchor.position.x, targetGroundY, anchor.position.z)).y;

            // Filet contre des bornes aberrantes (loin du joueur) : on se rabat sur le bas des bornes
            // locales du modèle quand il reste crédible, sinon sur la base de l'ancre.
            float centerFootY;
            // Bounds more than 3 m above or below the anchor, or more than 3 m from it
            // horizontally, are treated as unreliable; the foot is then taken from the renderer's
            // local bounds if those land within 3 m, or from the anchor itself at 0.
            if (Mathf.Abs(anchorGroundY) > 3f ||
                Vector2.Distance(new Vector2(targetBounds.center.x, targetBounds.center.z), new Vector2(anchor.position.x, anchor.position.z)) > 3f)
            {
                centerFootY = 0f;
                if (TryGetLocalBounds(targetRenderer, out var rendererLocalBounds))
                {
                    var rb = TransformBounds(rendererLocalBounds, GetBoundsMatrix(targetRenderer));
                    var footY = anchor.InverseTransformPoint(new Vector3(anchor.position.x, rb.min.y, anchor.position.z)).y;
                    if (Mathf.Abs(footY) <= 3f)
                        centerFootY = footY;
                }

                Log.Warning($"[{_logTag}] Bornes du modèle loin du joueur (pieds à {anchorGroundY} m, position réseau pas encore reçue ?) : pieds recalés à {centerFootY} m.");
                anchorGroundY = centerFootY;
            }
            // Negative when the skin's lowest point is below its pivot, for example -0.1 for feet
            // 10 cm under the pivot.
            var basePivotToFootWorld = skinBounds.min.y - skinPivot.y;

            state.BaseHeightRatio = heightRatio;
            state.BaseS0 = skinYScale;
            state.BasePivotToFootWorld = basePivotToFootWorld;
            state.BaseTargetFootY = anchorGroundY;
            state.ManualScaleMultiplier = _calibratedScaleMultiplier;
            state.ManualPositionOffset = _calibratedPositionOffset;
            state.ManualCameraOffset = _calibratedCameraOffset;
            // Computes the scale and position from the base values just stored and the calibrated
            // presets, and writes them to the instance.
            RecomputeManualTransform(state);

            Log.Info(
                $"[{_logTag}] Transform calibrated: heightRatio={heightRatio}, s0={skinYScale}" +
                $" | targetHeight={visualTargetHeight} targetBoundsMin={targetBounds.min} targetBoundsMax={targetBounds.max}" +
                $" | skinHeight={skinHeight} skinWorldBounds.center={skinBounds.center} skinWorldBounds.min={skinBounds.min} skinWorldBounds.max={skinBounds.max}" +
                $" | skinPivotWorldPos={skinPivot} finalLocalScale={state.SkinLocalScale} finalLocalPosition={state.SkinLocalPosition}" +
                $" | anchorPos={anchor.position} anchorLossyScale={anchor.lossyScale}");
        }

        public Vector3 GetManualScale(int playerIndex)
        {
            if (_states.TryGetValue(playerIndex, out var state))
                return state.ManualScaleMultiplier;

            return Vector3.one;
        }

        public Vector3 GetManualPosition(int playerIndex)
        {
            if (_states.TryGetValue(playerIndex, out var state))
                return state.ManualPositionOffset;

            return Vector3.zero;
        }

        /// <summary>
        /// Each axis is kept between 0.1 and 3, so 5 becomes 3, and the transform is recomputed at
        /// once; a player without a live skin is ignored.
        /// </summary>
        public void SetManualScale(int playerIndex, Vector3 value)
        {
            if (!_states.TryGetValue(playerIndex, out var state) || state.SkinInstance == null)
                return;

            state.ManualScaleMultiplier = new Vector3(
                Mathf.Clamp(value.x, 0.1f, 3f),
                Mathf.Clamp(value.y, 0.1f, 3f),
                Mathf.Clamp(value.z, 0.1f, 3f));
            RecomputeManualTransform(state);
        }

        /// <summary>
        /// The offset is not clamped and is added to the computed foot position, so 0 keeps the
        /// skin exactly as calibrated.
        /// </summary>
        public void SetManualPosition(int playerIndex, Vector3 value)
        {
            if (!_states.TryGetValue(playerIndex, out var state) || state.SkinInstance == null)
                return;

            state.ManualPositionOffset = value;
            RecomputeManualTransform(state);
        }

        public Vector3 GetManualCameraOffset(int playerIndex)
        {
            if (_states.TryGetValue(playerIndex, out var state))
                return state.ManualCameraOffset;

            return Vector3.zero;
        }

        /// <summary>
        /// Each axis is kept between -2 and 2; the anchor itself only moves on the next tick,
        /// through MaintainCameraOffset, and only while the skin is active.
        /// </summary>
        public void SetManualCameraOffset(int playerIndex, Vector3 value)
        {
            if (!_states.TryGetValue(playerIndex, out var state))
                return;

            state.ManualCameraOffset = new Vector3(
                Mathf.Clamp(value.x, -2f, 2f),
                Mathf.Clamp(value.y, -2f, 2f),
                Mathf.Clamp(value.z, -2f, 2f));
        }

        /// <summary>
        /// Scale and foot position are derived from the stored base values and the manual settings.
        /// With height ratio 0.738, s0 1, manual Y scale 1, pivot-to-foot -0.1 and foot Y 0, the
        /// scale is 0.738 and the Y position is 0 - (-0.1 * 0.738) = 0.0738 before the manual
        /// offset.
        /// </summary>
        private void RecomputeManualTransform(PlayerAppearanceState state)
        {
            // Même loi que le scale baseline (s0 * heightRatio) : preset 1 => strictement identique au rendu calibré.
            var scale = new Vector3(
                state.BaseHeightRatio * state.BaseS0 * state.ManualScaleMultiplier.x,
                state.BaseHeightRatio * state.BaseS0 * state.ManualScaleMultiplier.y,
                state.BaseHeightRatio * state.BaseS0 * state.ManualScaleMultiplier.z);
            state.SkinLocalScale = scale;

            // Ancre le pied du skin au sol du loup en tenant compte de l'échelle courante sur Y.
            var basePosY = state.BaseTargetFootY - (state.BasePivotToFootWorld * state.BaseHeightRatio * state.ManualScaleMultiplier.y);
            state.SkinLocalPosition = new Vector3(0f, basePosY, 0f) + state.ManualPositionOffset;

            state.SkinInstance.transform.localScale = state.SkinLocalScale;
            state.SkinInstance.transform.localPosition = state.SkinLocalPosition;
        }

        /// <summary>
        /// Shows or hides the game's own model, for example to compare it with the skin while
        /// calibrating; the flag stored in the state stops TickPlayer from hiding it again while it
        /// is shown.
        /// </summary>
        public void ToggleOriginalMeshVisibility(int playerIndex)
        {
            var player = GetPlayerByIndex(playerIndex);
            var targetRenderer = GetTargetRenderer(player);
            if (targetRenderer == null)
                return;

            targetRenderer.enabled = !targetRenderer.enabled;
            if (_states.TryGetValue(playerIndex, out var state)) state.OriginalShown = targetRenderer.enabled;
            Log.Info($"[{_logTag}] Original mesh visibility = {targetRenderer.enabled}");
        }

        /// <summary>
        /// Uses the root bone's matrix for a skinned renderer that has one, because its local
        /// bounds are expressed relative to that bone; otherwise it uses the renderer's own
        /// transform.
        /// </summary>
        private static Matrix4x4 GetBoundsMatrix(Renderer renderer)
        {
            if (renderer is SkinnedMeshRenderer skinned && skinned.rootBone != null)
                return skinned.rootBone.localToWorldMatrix;

            return renderer.transform.localToWorldMatrix;
        }

        /// <summary>
        /// Skinned renderers always give their localBounds; plain mesh renderers need a MeshFilter
        /// with a mesh, and any other renderer returns false with default bounds.
        /// </summary>
        private static bool TryGetLocalBounds(Renderer renderer, out Bounds localBounds)
        {
            if (renderer is SkinnedMeshRenderer skinned)
            {
                localBounds = skinned.localBounds;
                return true;
            }

            if (renderer is MeshRenderer)
            {
                var meshFilter = renderer.GetComponent<MeshFilter>();
                if (meshFilter != null && meshFilter.sharedMesh != null)
                {
                    localBounds = meshFilter.sharedMesh.bounds;
                    return true;
                }
            }

            localBounds = default;
            return false;
        }

        /// <summary>
        /// Turns local bounds into world bounds that still contain the box after rotation: each
        /// world extent is the sum of the absolute parts of the three transformed half-axes. A
        /// 90-degree turn about Y, for example, changes extents (1, 2, 3) into (3, 2, 1).
        /// </summary>
        private static Bounds TransformBounds(Bounds localBounds, Matrix4x4 matrix)
        {
            var worldCenter = matrix.MultiplyPoint3x4(localBounds.center);
            var extents = localBounds.extents;
            var axisX = matrix.MultiplyVector(new Vector3(extents.x, 0f, 0f));
            var axisY = matrix.MultiplyVector(new Vector3(0f, extents.y, 0f));
            var axisZ = matrix.MultiplyVector(new Vector3(0f, 0f, extents.z));

            var worldExtents = new Vector3(
                Mathf.Abs(axisX.x) + Mathf.Abs(axisY.x) + Mathf.Abs(axisZ.x),
                Mathf.Abs(axisX.y) + Mathf.Abs(axisY.y) + Mathf.Abs(axisZ.y),
                Mathf.Abs(axisX.z) + Mathf.Abs(axisY.z) + Mathf.Abs(axisZ.z));

            return new Bounds(worldCenter, worldExtents * 2f);
        }

        /// <summary>
        /// The skin uses the game's controller only when the rigs are compatible; in every case
        /// where the skin has an Animator, root motion is disabled, culling is set to
        /// AlwaysAnimate, and update mode and speed follow the game animator.
        /// </summary>
        private void ConfigureAnimatorBridge(PlayerController target, GameObject skinRoot, PlayerAppearanceState state)
        {
            state.AnimatorBridgeActive = false;
            state.SourceAnimator = GetSourceAnimator(target);
            if (state.SourceAnimator == null || skinRoot == null)
            {
                state.SkinAnimator = null;
                return;
            }

            state.SkinAnimator = skinRoot.GetComponentInChildren<Animator>(true);
            if (state.SkinAnimator == null)
            {
                Log.Warning($"[{_logTag}] Skin animator not found on prefab, skipping animator bridge");
                return;
            }

            if (IsAnimatorRetargetCompatible(state.SourceAnimator, state.SkinAnimator))
            {
                // Sharing the game's controller is what lets SyncAnimatorBridge copy parameters by
                // hash, since both animators then declare the same parameters.
                state.SkinAnimator.runtimeAnimatorController = state.SourceAnimator.runtimeAnimatorController;
                state.AnimatorBridgeActive = true;
                Log.Info($"[{_logTag}] Animator bridge enabled with villager controller");
            }
            else
            {
                Log.Warning($"[{_logTag}] Animator rigs incompatible, keeping skin native animator to avoid T-pose");
            }

            state.SkinAnimator.applyRootMotion = false;
            state.SkinAnimator.updateMode = state.SourceAnimator.updateMode;
            state.SkinAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            state.SkinAnimator.speed = state.SourceAnimator.speed;
            // Rebind and a zero-length update pose the skin at once, so it does not show its bind
            // pose for the first frame.
            state.SkinAnimator.Rebind();
            state.SkinAnimator.Update(0f);
        }

        /// <summary>
        /// Called each tick: copies the layer weights both animators have, float, int and bool
        /// parameters present in both with the same type, and the playback speed; trigger
        /// parameters are not copied.
        /// </summary>
        private void SyncAnimatorBridge(PlayerAppearanceState state)
        {
            if (state.SourceAnimator == null || state.SkinAnimator == null)
                return;

            if (!state.AnimatorBridgeActive)
                return;

            // Only layers present in both animators are copied; for example with 3 and 2 layers,
            // layers 0 and 1 are copied.
            var sharedLayerCount = Mathf.Min(state.SourceAnimator.layerCount, state.SkinAnimator.layerCount);
            for (var i = 0; i < sharedLayerCount; i++)
            {
                state.SkinAnimator.SetLayerWeight(i, state.SourceAnimator.GetLayerWeight(i));
            }

            var sourceParameters = state.SourceAnimator.parameters;
            for (var i = 0; i < sourceParameters.Length; i++)
            {
                var param = sourceParameters[i];
                if (!HasAnimatorParameter(state.SkinAnimator, param.nameHash, param.type))
                    continue;

                switch (param.type)
                {
                    case AnimatorControllerParameterType.Float:
                        state.SkinAnimator.SetFloat(param.nameHash, state.SourceAnimator.GetFloat(param.nameHash));
                        break;
                    case AnimatorControllerParameterType.Int:
                        state.SkinAnimator.SetInteger(param.nameHash, state.SourceAnimator.GetInteger(param.nameHash));
                        break;
                    case AnimatorControllerParameterType.Bool:
                        state.SkinAnimator.SetBool(param.nameHash, state.SourceAnimator.GetBool(param.nameHash));
                        break;
                }
            }

            state.SkinAnimator.speed = state.SourceAnimator.speed;
        }

        /// <summary>
        /// True only when a parameter matches both the name hash and the type, so a parameter with
        /// the same name but another type is not written.
        /// </summary>
        private static bool HasAnimatorParameter(Animator animator, int nameHash, AnimatorControllerParameterType type)
        {
            if (animator == null)
                return false;

            var parameters = animator.parameters;
            for (var i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].nameHash == nameHash && parameters[i].type == type)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Compatible means the source has a controller and both avatars exist and are valid with
        /// the same human or generic kind; the bone layouts themselves are not compared.
        /// </summary>
        private static bool IsAnimatorRetargetCompatible(Animator sourceAnimator, Animator targetAnimator)
        {
            if (sourceAnimator == null || targetAnimator == null)
                return false;

            if (sourceAnimator.runtimeAnimatorController == null)
                return false;

            if (sourceAnimator.avatar == null || targetAnimator.avatar == null)
                return false;

            if (!sourceAnimator.avatar.isValid || !targetAnimator.avatar.isValid)
                return false;

            return sourceAnimator.avatar.isHuman == targetAnimator.avatar.isHuman;
        }

        /// <summary>
        /// Everything needed to keep one player's replacement in place and to undo it: the game
        /// renderer's saved settings, the instance and its anchor, the animator link, and the base
        /// and manual values for the fitted transform.
        /// </summary>
        private sealed class PlayerAppearanceState
        {
            public Mesh OriginalMesh;
            /// <summary>
            /// The shared material array read at apply time, written back on revert when it is not
            /// empty.
            /// </summary>
            public Material[] OriginalMaterials;
            public bool OriginalRendererEnabled;
            public ShadowCastingMode OriginalShadowCastingMode;
            public bool OriginalReceiveShadows;
            public GameObject SkinInstance;
            public Transform SkinAnchor;
            public Vector3 SkinLocalPosition;
            public Quaternion SkinLocalRotation;
            public Vector3 SkinLocalScale;
            public Animator SourceAnimator;
            public Animator SkinAnimator;
            public bool AnimatorBridgeActive;
            public float BaseHeightRatio;
            /// <summary>
            /// The instance's world Y scale before parenting, multiplied by the height ratio to get
            /// the final local scale.
            /// </summary>
            public float BaseS0;
            /// <summary>
            /// World distance from the instance's pivot down to its lowest bound, measured at base
            /// scale.
            /// </summary>
            public float BasePivotToFootWorld;
            /// <summary>
            /// Y of the game model's lowest point in the anchor's space, where the skin's feet are
            /// placed.
            /// </summary>
            public float BaseTargetFootY;
            public Vector3 ManualScaleMultiplier = Vector3.one;
            public Vector3 ManualPositionOffset = Vector3.zero;
            // Offset de caméra actuellement ajouté au localPosition du cameraAnchorPoint.
            public Vector3 AppliedCameraOffset = Vector3.zero;
            // Décalage manuel de la caméra, appliqué au cameraAnchorPoint du joueur local uniquement.
            public Vector3 ManualCameraOffset = Vector3.zero;
            // Le mesh d'origine montré par la calibration, jusqu'au prochain basculement.
            public bool OriginalShown;
        }
    }
}
