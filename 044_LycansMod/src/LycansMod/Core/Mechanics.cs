/*
 * Hooks several game methods so that named HookPipeline steps can run around them. Before-steps
 * can cancel the game's own code or rewrite values in a shared data dictionary, and after-steps
 * always run. StateCore wraps every GameState onEnter handler. On the server, the Play entry
 * coming from Pregame runs in two stages: native roles are drawn in a before-step, and the round
 * start finishes in an after-step. The ray, target and interaction classes each reset a dictionary
 * and read its values back after the before-steps. CustomItemsCore builds Fusion prefabs at
 * runtime whenever a GameManager spawns and spawns them by key, on the server only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using LycansMods.Shared;
using UnityEngine;
using Log = LycansMods.Shared.Log;

namespace LycansMod.Core
{
    internal static class StateCore
    {
        /// <summary>
        /// Adds two Play-entry rules at priorities 0 and 800 and a Spawned detour that wraps state
        /// handlers. Hooks only take effect for calls made after this runs.
        /// </summary>
        public static void Install()
        {
            GameStateRules.BeforeEnter(GameState.EGameState.Play, 0, "Lycans Core (rôles natifs)", ctx =>
            {
                // Acts only on the server and only on the Pregame to Play transition. Roles are
                // assigned here and Cancel is set, and the priority-800 after-step below then runs
                // the round-start sequence.
                if (ctx.IsServer && ctx.From == GameState.EGameState.Pregame)
                {
                    AssignNativeRoles();
                    ctx.Cancel = true;
                }
            });
            GameStateRules.AfterEnter(GameState.EGameState.Play, 800, "Lycans Core (fin de démarrage)", ctx =>
            {
                if (ctx.IsServer && ctx.From == GameState.EGameState.Pregame)
                {
                    FinishRoundStart();
                    // The UI part runs only when this server is also a player, that is, on the
                    // host.
                    if (ctx.IsPlayer) FinishHostRoundStartUI();
                }
            });

            On.GameState.Spawned += (orig, self) =>
            {
                orig(self);
                // orig runs first, then every EGameState value is wrapped. Wrap captures whatever
                // onEnter is set at that moment.
                foreach (GameState.EGameState state in Enum.GetValues(typeof(GameState.EGameState))) Wrap(self, state);
            };
        }

        /// <summary>
        /// Resets everyone to Villager, then draws wolves, hunters and alchemists in that order
        /// from the remaining villagers, so wolves get first pick.
        /// </summary>
        private static void AssignNativeRoles()
        {
            GameManager game = GameManager.Instance;
            if (game == null) return;

            PlayerRegistry.ForEach(player => { if (player != null) player.Role = PlayerController.PlayerRole.Villager; });
            // Passes 30 * 60 = 1800 to the anti-AFK start.
            game.Server_StartAntiAFK(30 * 60);
            AssignRole(game.WolvesCount, PlayerController.PlayerRole.Wolf);
            AssignRole(game.HuntersCount, PlayerController.PlayerRole.Hunter);
            AssignRole(game.AlchemistsCount, PlayerController.PlayerRole.Alchemist);
            // In BattleRoyale every player is made a Hunter, overwriting the roles just drawn.
            if (game.BattleRoyale) PlayerRegistry.ForEach(player => { if (player != null) player.Role = PlayerController.PlayerRole.Hunter; });
            Log.Info("[GameState] Rôles natifs attribués avant les rôles étendus.");
        }

        /// <summary>
        /// Each pass shuffles the current villagers by random keys and converts the first one. With
        /// 5 players, 2 wolves and 4 hunters, 2 wolves are drawn, then 3 hunters, and the loop
        /// stops with no villager left for alchemists.
        /// </summary>
        private static void AssignRole(int count, PlayerController.PlayerRole role)
        {
            for (int i = 0; i < count; i++)
            {
                PlayerController player = PlayerRegistry.Where(p => p != null && p.Role == PlayerController.PlayerRole.Villager)
                    .OrderBy(_ => UnityEngine.Random.value).FirstOrDefault();
                // Runs out of villagers before reaching count, so it stops early.
                if (player == null) break;
                player.Role = role;
            }
        }

        /// <summary>
        /// The order matters: roles are logged, then loot, items and potions are reset and
        /// respawned, hunger is refilled, portals are reset, and players are teleported. Movement
        /// is enabled only at the end, so nobody can move before being teleported.
        /// </summary>
        private static void FinishRoundStart()
        {
            GameManager game = GameManager.Instance;
            if (game == null) return;
            LogRoundRoles();
            game.UpdateLoot(true);
            game.ClearSpawnedItems();
            game.UpdatePotions();
            game.SpawnRandomItems();
            PlayerRegistry.ForEach(player => { if (player != null) player.Hunger = game.MaxHunger; });
            UnityEngine.Object.FindObjectsOfType<Portal>().ToList().ForEach(portal => portal.ResetPortal());
            game.TeleportAllPlayers();
            // Runs after TeleportAllPlayers so that it reports the freshly assigned teleport data.
            LogTeleportTargets();
            PlayerRegistry.ForEach(player => { if (player != null) player.CanMove = true; });
            Log.Info("[GameState] Démarrage terminé après résolution des rôles et des potions.");
        }

        private static void LogRoundRoles()
        {
            // Logs one line per player with the native role and the extended role. The secondary
            // role is appended only when it is neither default nor None.
            PlayerRegistry.ForEach(player =>
            {
                if (player == null) return;
                ExtendedRole primary = ExtendedRoles.Get(player);
                ExtendedRole secondary = ExtendedRoles.GetSecondary(player);
                Log.Info("[Round] " + player.PlayerData.Username + " : natif=" + player.Role +
                    " rôle=" + primary + (secondary != default(ExtendedRole) && secondary != ExtendedRole.None ? " secondaire=" + secondary : ""));
            });
        }

        private static void LogTeleportTargets()
        {
            PlayerRegistry.ForEach(player =>
            {
                if (player == null) return;
                NetworkTeleportData target = player.CharacterMovementHandler.TeleportData;
                // When a target is set, its position is written with two decimals; otherwise the
                // log says no point was assigned.
                if (target.IsNone == false)
                {
                    Vector3 point = target.Position;
                    Log.Info("[Round] TP " + player.PlayerData.Username + " -> (" + point.x.ToString("0.00") + ", " + point.y.ToString("0.00") + ", " + point.z.ToString("0.00") + ")");
                }
                else Log.Info("[Round] TP " + player.PlayerData.Username + " -> aucun point attribué");
            });
        }

        /// <summary>
        /// Sets the host's own round-start UI. It does nothing if gameUI or the local player is
        /// missing.
        /// </summary>
        private static void FinishHostRoundStartUI()
        {
            GameManager game = GameManager.Instance;
            PlayerController self = PlayerController.Local;
            if (game?.gameUI == null || self == null) return;
            game.gameUI.UpdateRole(self.Role);
            List<PlayerController> wolves = PlayerRegistry.Where(player => player != null && player.Role == PlayerController.PlayerRole.Wolf).ToList();
            // With one wolf the recap shows that name, and with two it shows "A / B". Any other
            // count leaves the recap text untouched.
            if (wolves.Count == 1) game.gameUI.UpdateWolvesRecap(wolves[0].PlayerData.Username.ToString());
            else if (wolves.Count == 2)
            {
                // A wolf sees its partner only when ShowAlly is on; First picks the wolf that is
                // not self.
                if (self.Role == PlayerController.PlayerRole.Wolf && game.ShowAlly)
                    game.gameUI.UpdateAlly(wolves.First(p => p != self).PlayerData.Username.ToString());
                game.gameUI.UpdateWolvesRecap(wolves[0].PlayerData.Username.ToString() + " / " + wolves[1].PlayerData.Username.ToString());
            }
            if (game.BattleRoyale) game.gameUI.ShowPlayerVotesCounts(true);
            game.gameUI.ShowWolvesRecap(false);
            game.gameUI.UpdateCursor(false);
            game.gameUI.ShowPregameMenu(false);
            game.gameUI.ShowGameMenu(true);
            game.gameUI.ShowRole(true);
            game.previewCamera.DisableCamera();
            self.ShowThirdPersonModels(false);
            PlayerRegistry.ForEach(player => { if (player != null) player.EnablePlayerInteraction(true); });
            bool wolf = self.Role == PlayerController.PlayerRole.Wolf;
            // Wolves hear WOLF at volume 0.5 and others hear VILLAGER at 0.25.
            AudioManager.Play(wolf ? "WOLF" : "VILLAGER", AudioManager.MixerTarget.SFX, wolf ? 0.5f : 0.25f, 1f);
            // A hunter's action label reflects whether it is aiming at this moment.
            if (self.Role == PlayerController.PlayerRole.Hunter)
            {
                string action = self.IsAiming ? "UI_ACTION_GUN_OFF" : "UI_ACTION_GUN_ON";
                game.gameUI.UpdateAction(action, Managers.InputActionName.AIM);
            }
        }

        /// <summary>
        /// Replaces the state's onEnter with a wrapper that keeps the previous handler in vanilla.
        /// </summary>
        private static void Wrap(GameState gameState, GameState.EGameState entered)
        {
            StateMachine<GameState.EGameState>.StateHooks hooks = gameState.StateMachine[entered];
            Action<GameState.EGameState> vanilla = hooks.onEnter;
            string method = GameStateRules.Method(entered);
            hooks.onEnter = from =>
            {
                // A new dictionary is built on each entry. IsServer and IsPlayer are false when
                // Runner is null.
                IDictionary<string, object> data = GameStateRules.NewData(entered, from,
                    gameState.Runner != null && gameState.Runner.IsServer, gameState.Runner != null && gameState.Runner.IsPlayer);
                // If a before-step reports cancellation, the original handler is skipped and the
                // skip is logged.
                if (HookPipeline.RunBefore(method, data))
                {
                    Log.Info("[GameState] Entrée dans " + entered + " (depuis " + from + ") : jeu d'origine annulé par une étape.");
                }
                else vanilla?.Invoke(from);
                // After-steps run whether or not the original handler ran.
                HookPipeline.RunAfter(method, data);
            };
        }
    }

    internal static class InteractCore
    {
        public static void Install()
        {
            On.PlayerController.Interact += (orig, self, primary) =>
            {
                // A null player bypasses the pipeline and calls the game's method directly.
                if (self == null) { orig(self, primary); return; }
                IDictionary<string, object> data = InteractRules.NewData(self, primary);
                // Before-steps returning true skip the game's Interact; after-steps always run.
                if (!HookPipeline.RunBefore("PlayerController.Interact", data)) orig(self, primary);
                HookPipeline.RunAfter("PlayerController.Interact", data);
            };
        }
    }

    internal static class InteractRayCore
    {
        /// <summary>
        /// One dictionary is shared by every call and reset each frame, so it holds only the
        /// current frame's values.
        /// </summary>
        private static readonly IDictionary<string, object> Data = InteractRayRules.NewData();

        public static void Install()
        {
            // Replaces PlayerInteract.Update entirely; orig is never called.
            On.PlayerInteract.Update += (orig, self) =>
            {
                // With the camera disabled, nothing runs, so the previous ray and gun targets stay
                // as they were.
                if (!self._camera.enabled) return;
                Transform camera = self._camera.transform;
                Ray ray = new Ray(camera.position, camera.forward);
                // Interaction reach is 10 during Play and 2.5 otherwise.
                float distance = GameManager.LocalGameState == GameState.EGameState.Play ? 10f : 2.5f;
                InteractRayRules.Reset(Data, self._playerController, distance);
                HookPipeline.RunBefore("PlayerInteract.Update", Data);
                // The reach is read back from values[0], so before-steps can lengthen or shorten
                // it. RunBefore's return value is ignored, so they cannot cancel the ray.
                distance = ((float[])Data["values"])[0];
                if (Physics.Raycast(ray, out RaycastHit hit, distance, self.layerMask)) self._playerController.UpdateRayCast(hit.collider.gameObject, hit.distance);
                else self._playerController.ClearRayCast();
                // The gun ray uses its own mask and a fixed 500 length, independent of interaction
                // reach.
                if (Physics.Raycast(ray, out RaycastHit gunHit, 500f, self.gunLayerMask)) self._playerController.UpdateGunTarget(gunHit.collider.gameObject);
                else self._playerController.ClearGunTarget();
            };
        }
    }

    internal static class ObjectTargetCore
    {
        private static readonly IDictionary<string, object> Data = ObjectTargetRules.NewData();

        public static void Install()
        {
            // Replaces UpdateRayCast; orig is never called. The result is stored in _targetObject
            // and drives the crosshair and interaction UI.
            On.PlayerController.UpdateRayCast += (orig, self, targetObject, distance) =>
            {
                // Players without input authority return early, leaving their target and the UI
                // unchanged.
                if (!self.HasInputAuthority) return;
                bool offered = false;
                GameManager.Instance.gameUI.ShowUsername(false);
                // Computed before the aim check, so a player target keeps its username visible
                // even when something else is offered.
                bool playerTarget = targetObject != null && targetObject.GetComponentInParent<PlayerController>() != null;
                if (!self.IsAiming && !self.IsZooming && self.CanMoveAnimation)
                {
                    // The player check runs first. During Play, the component checks below can
                    // overwrite its result.
                    PlayerController player = targetObject.GetComponentInParent<PlayerController>();
                    if (player != null) offered = self.CheckPlayerRayCast(player, distance);
                    if (GameManager.LocalGameState == GameState.EGameState.Play)
                    {
                        // Loot, door, ladder and item are tried in that order, and the first
                        // matching component decides.
                        if (targetObject.TryGetComponent(out Loot loot)) offered = self.CheckLootRayCast(loot);
                        else if (targetObject.TryGetComponent(out Door door)) offered = self.CheckDoorRayCast(door);
                        else if (targetObject.TryGetComponent(out Ladder ladder)) offered = self.CheckLadderRayCast(ladder, distance);
                        else if (TryGetItem(ref targetObject, out Item item)) offered = self.CheckItemRayCast(item);
                        else if (!offered)
                        {
                            // Only when nothing built in matched and the player check offered
                            // nothing are the steps asked. They can set offered and replace the
                            // target object.
                            ObjectTargetRules.Reset(Data, self, targetObject, distance);
                            HookPipeline.RunBefore("PlayerController.UpdateRayCast", Data);
                            offered = (bool)Data["offered"];
                            targetObject = (GameObject)Data["target"];
                        }
                    }
                }
                if (offered)
                {
                    self._targetObject = targetObject;
                    // The username label stays visible only when the ray hits a player.
                    if (!playerTarget) GameManager.Instance.gameUI.ShowUsername(false);
                    GameManager.Instance.gameUI.ChangeCrossHairOpacity(self.IsAiming ? 0.1f : 1f);
                }
                else
                {
                    // Nothing is offered, so the target is cleared, the crosshair is dimmed to
                    // 0.1, and the prompt is hidden unless aiming.
                    self._targetObject = null;
                    GameManager.Instance.gameUI.ChangeCrossHairOpacity(0.1f);
                    if (!self.IsAiming) GameManager.Instance.gameUI.HideInteraction();
                }
            };
        }

        /// <summary>
        /// Looks on the object and then its parents. If the Item is on a parent, target is moved to
        /// that parent so the stored target is the item root.
        /// </summary>
        private static bool TryGetItem(ref GameObject target, out Item item)
        {
            if (target.TryGetComponent(out item)) return true;
            item = target.GetComponentInParent<Item>();
            if (item == null) return false;
            target = item.gameObject;
            return true;
        }
    }

    internal static class PlayerTargetCore
    {
        /// <summary>
        /// Shared across calls and reset before each check.
        /// </summary>
        private static readonly IDictionary<string, object> Data = PlayerTargetRules.NewData();

        public static void Install()
        {
            On.PlayerController.CheckPlayerRayCast += (orig, self, targetPlayer, distance) =>
            {
                // Before-steps may change values[1], which is the distance threshold used below.
                PlayerTargetRules.Reset(Data, self, targetPlayer, distance);
                HookPipeline.RunBefore("PlayerController.CheckPlayerRayCast", Data);
                float range = ((float[])Data["values"])[1];
                // When the built-in logic shows a kill or vote prompt, the method returns true at
                // once and after-steps are skipped. Otherwise after-steps decide through
                // "offered".
                if (Vanilla(self, targetPlayer, distance, range)) return true;
                HookPipeline.RunAfter("PlayerController.CheckPlayerRayCast", Data);
                return (bool)Data["offered"];
            };
        }

        /// <summary>
        /// The username is shown whenever distance &lt; range. It reads "???" when the target is a
        /// wolf or invisible, or when the local viewpoint has Paranoia.
        /// </summary>
        private static bool Vanilla(PlayerController self, PlayerController targetPlayer, float distance, float range)
        {
            bool offered = distance < range;
            bool handled = false;
            if (offered)
            {
                bool invisible = targetPlayer.PlayerEffectManager.Invisible;
                bool paranoid = PlayerController.Local.LocalCameraHandler.PovPlayer.PlayerEffectManager.Paranoia;
                string username = targetPlayer.IsWolf || invisible || paranoid ? "???" : targetPlayer.PlayerData.Username.ToString();
                GameManager.Instance.gameUI.UpdateUsername(username);
                GameManager.Instance.gameUI.ShowUsername(true);
            }
            // A wolf gets a kill prompt only for an alive non-wolf in range while able to move.
            if (self.IsWolf)
            {
                if (offered && self.IsCanMove() && !targetPlayer.IsDead && targetPlayer.Role != PlayerController.PlayerRole.Wolf)
                {
                    GameManager.Instance.gameUI.UpdateInteraction("UI_KILL", Color.white, Managers.InputActionName.Interact);
                    handled = true;
                }
            }
            else if (self.IdVoted == -1 && GameManager.Instance.CanVote == true && targetPlayer.IsDead == false)
            {
                GameManager.Instance.gameUI.UpdateInteraction("UI_VOTE_FOR", Color.white, Managers.InputActionName.Interact2,
                    targetPlayer.PlayerData.Username.ToString());
                handled = true;
            }
            return handled;
        }
    }

    internal static class CustomItemsCore
    {
        /// <summary>
        /// Maps item keys to Fusion prefab ids, filled only by successful registration. The static
        /// map outlives GameManager instances, so each key is registered once.
        /// </summary>
        private static readonly Dictionary<string, NetworkPrefabId> PrefabIds = new Dictionary<string, NetworkPrefabId>();

        public static void Install()
        {
            // Registration retries on every GameManager spawn, which covers definitions that
            // failed or were added earlier.
            On.GameManager.Spawned += (orig, self) =>
            {
                orig(self);
                RegisterPrefabs();
            };
            CustomItems.PublishSpawn(Spawn);
        }

        /// <summary>
        /// Adds each registered key whose definition flag (element 3, a Func&lt;bool&gt;) returns
        /// true. Definitions are laid out as type, visual factory, scale and flag.
        /// </summary>
        public static void AddToSpawnPool(Dictionary<string, Action<Vector3, Quaternion>> pool)
        {
            foreach (KeyValuePair<string, object[]> item in CustomItems.Definitions())
            {
                string key = item.Key;
                if (PrefabIds.ContainsKey(key) && ((Func<bool>)item.Value[3])())
                    pool[key] = (position, rotation) => Spawn(key, position, rotation);
            }
        }

        /// <summary>
        /// Returns null unless a runner exists, it is the server, and the key was registered.
        /// </summary>
        private static Item Spawn(string key, Vector3 position, Quaternion rotation)
        {
            NetworkRunner runner = GameManager.Instance?.Runner;
            if (runner == null || !runner.IsServer || !PrefabIds.TryGetValue(key, out NetworkPrefabId prefabId)) return null;
            // The prefab root is stored inactive, so each spawned copy is activated before Fusion
            // finishes spawning it.
            NetworkObject item = runner.Spawn(prefabId, position, rotation, default(PlayerRef?),
                (r, no) => no.gameObject.SetActive(true), default(NetworkObjectPredictionKey?));
            if (item == null) return null;
            item.transform.SetPositionAndRotation(position, rotation);
            return item.GetComponent<Item>();
        }

        /// <summary>
        /// Each definition is isolated: an exception is logged and the loop continues. The key
        /// stays absent from PrefabIds, so it is tried again on the next spawn.
        /// </summary>
        private static void RegisterPrefabs()
        {
            foreach (KeyValuePair<string, object[]> item in CustomItems.Definitions())
            {
                if (PrefabIds.ContainsKey(item.Key)) continue;
                try { Register(item.Key, (Type)item.Value[0], ((Func<GameObject>)item.Value[1])(), (float)item.Value[2]); }
                catch (Exception exception) { Log.Error("[Items] Objet « " + item.Key + " » non enregistré : " + exception); }
            }
        }

        /// <summary>
        /// Builds an inactive root with NetworkObject, NetworkTransform, the visual, the Item
        /// component and a fitted collider. DontDestroyOnLoad keeps it alive as the spawn template.
        /// </summary>
        private static void Register(string key, Type itemType, GameObject visualPrefab, float visualScale)
        {
            GameObject root = new GameObject(key);
            root.AddComponent<NetworkObject>();
            root.AddComponent<NetworkTransform>();
            if (visualPrefab != null) AttachVisual(root, visualPrefab, visualScale);
            else Log.Warning("[Items] « " + key + " » sans modèle : objet invisible.");
            // itemType must derive from Item, or the cast throws and RegisterPrefabs logs it.
            Item item = (Item)root.AddComponent(itemType);
            // Includes inactive renderers, because the root is switched off just after.
            item.meshRenderers = root.GetComponentsInChildren<MeshRenderer>(true);
            if (root.GetComponentInChildren<Collider>() == null) root.AddComponent<BoxCollider>();
            FitRootCollider(root);
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);

            NetworkObject networkObject = root.GetComponent<NetworkObject>();
            // Only the root's own NetworkBehaviours are listed, which is why AttachVisual removes
            // networked components from the visual.
            networkObject.NetworkedBehaviours = root.GetComponents<NetworkBehaviour>();
            // The GUID is an MD5 hash of a fixed prefix plus the key, so every peer computes the
            // same GUID for the same key.
            networkObject.NetworkGuid = new NetworkObjectGuid(ToGuid("lycans.item." + key).ToString());
            NetworkPrefabSourceStatic source = new NetworkPrefabSourceStatic { PrefabReference = networkObject };
            // If the GUID is already in the table, the key is not recorded and will be retried.
            if (!NetworkProjectConfig.Global.PrefabTable.TryAdd(networkObject.NetworkGuid, source, out NetworkPrefabId prefabId))
            {
                Log.Error("[Items] Préfab déjà présent dans la table Fusion : " + key);
                return;
            }
            PrefabIds[key] = prefabId;
            Log.Info("[Items] Objet « " + key + " » enregistré.");
        }

        private static void AttachVisual(GameObject root, GameObject visualPrefab, float scale)
        {
            // Parents a copy without keeping its world transform, then sets zero offset, no
            // rotation and uniform scale.
            GameObject visual = UnityEngine.Object.Instantiate(visualPrefab);
            visual.name = root.name + "Visual";
            visual.transform.SetParent(root.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one * scale;
            // DestroyImmediate strips imported Item, NetworkBehaviour and NetworkObject components
            // before Register reads the root's components.
            foreach (Item imported in visual.GetComponentsInChildren<Item>(true)) UnityEngine.Object.DestroyImmediate(imported);
            foreach (NetworkBehaviour imported in visual.GetComponentsInChildren<NetworkBehaviour>(true)) UnityEngine.Object.DestroyImmediate(imported);
            foreach (NetworkObject imported in visual.GetComponentsInChildren<NetworkObject>(true)) UnityEngine.Object.DestroyImmediate(imported);

            // Borrows the layer of the local villager mesh, falling back to 0. It applies to the
            // root and all children, and also reactivates each one.
            int layer = PlayerController.Local != null && PlayerController.Local.villagerMeshRenderer != null
                ? PlayerController.Local.villagerMeshRenderer.gameObject.layer : 0;
            foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
            {
                transform.gameObject.layer = layer;
                transform.gameObject.SetActive(true);
            }
            // Tries URP Lit, then URP Simple Lit, then Standard. If none is found, materials keep
            // their shader.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Simple Lit") ?? Shader.Find("Standard");
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
                if (shader != null) RemapMaterials(renderer, shader);
            }
        }

        /// <summary>
        /// Texture and color are read before the shader switch, because the new shader may lack the
        /// old properties. They are then written to whichever of _BaseMap/_MainTex and
        /// _BaseColor/_Color exist.
        /// </summary>
        private static void RemapMaterials(Renderer renderer, Shader shader)
        {
            Material[] materials = renderer.materials;
            foreach (Material material in materials)
            {
                if (material == null) continue;
                Texture texture = material.mainTexture;
                Color color = material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor")
                    : material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
                material.shader = shader;
                if (texture != null)
                {
                    if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
                    if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
                }
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
                if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            }
            // Writes the edited array back to the renderer.
            renderer.materials = materials;
        }

        /// <summary>
        /// Sizes the root box to the combined world bounds of all renderers, in local space.
        /// Without renderers it uses a unit box centred 0.5 up.
        /// </summary>
        private static void FitRootCollider(GameObject root)
        {
            BoxCollider collider = root.GetComponent<BoxCollider>() ?? root.AddComponent<BoxCollider>();
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) { collider.center = Vector3.up * 0.5f; collider.size = Vector3.one; return; }
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            collider.center = root.transform.InverseTransformPoint(bounds.center);
            Vector3 size = root.transform.InverseTransformVector(bounds.size);
            // Each axis is made non-negative and at least 0.35, so bounds of 0.1×1×0.2 at unit
            // scale give a 0.35×1×0.35 box.
            collider.size = new Vector3(Mathf.Max(Mathf.Abs(size.x), 0.35f), Mathf.Max(Mathf.Abs(size.y), 0.35f), Mathf.Max(Mathf.Abs(size.z), 0.35f));
        }

        private static Guid ToGuid(string value)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value)));
        }
    }
}
