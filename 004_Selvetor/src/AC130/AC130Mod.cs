/*
 * Sets up preferences, level hooks and a menu, then drives the gunship systems on every physics
 * step and every frame. Each group of work sits in a try/catch, so a failure logs a warning and
 * the loop keeps running. Fixed updates step the planes first, then carried props and riders, then
 * at most one finished crash, then the parachute. When LabFusion registered during late init,
 * frame updates throttle sends of the local plane and parachute, and the OnRemote methods feed
 * network events back into the same local systems. Crash times for each owner in _downUntil
 * connect FinishCrashes to RecentlyDowned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using HarmonyLib;
using MelonLoader;
using Selvetor;
using UnityEngine;

namespace AC130
{
	/// <summary>
	/// An AC-130 gunship that flies orbital circuits around an orbit center and carries
	/// the player when they ride in it. LabFusion sync and Timeline support are optional
	/// and only switched on when those mods are loaded.
	/// </summary>
	public class AC130Mod : SelvetorModule
	{
		public override string Name => "AC-130";

		/// <summary>
		/// Caps plane state sends at five per second.
		/// </summary>
		private const float NetInterval = 0.2f;
		/// <summary>
		/// These hold Time.time deadlines. Zero means send at the next chance: SpawnPlane resets
		/// the state timer and OnChute resets the parachute timer.
		/// </summary>
		private static float _nextNetSend;
		private static float _nextStaleCheck;
		private static float _nextChuteSend;

		internal static MelonLogger.Instance Log;
		internal static bool FusionLoaded { get; private set; }
		internal static bool TimelineLoaded { get; private set; }
		/// <summary>
		/// Without Fusion this is always 0. With Fusion it comes from PlaneNet, or 0 if that call
		/// throws.
		/// </summary>
		internal static byte LocalId => FusionLoaded ? SafeLocalId() : (byte)0;

		private static MelonPreferences_Category _prefs;
		internal static MelonPreferences_Entry<float> OrbitRadius, Altitude, Speed, Volume,
			ChuteGlide, ChuteFall;
		internal static MelonPreferences_Entry<bool> ParachutesOn;
		internal static MelonPreferences_Entry<bool> CarryItems;

		public override void OnInitializeMelon()
		{
			Log = LoggerInstance;
			_prefs = MelonPreferences.CreateCategory("AC130");
			OrbitRadius = _prefs.CreateEntry("OrbitRadius", 120f, "Orbit distance (m)");
			Altitude = _prefs.CreateEntry("Altitude", 60f, "Altitude above the orbit center (m)");
			Speed = _prefs.CreateEntry("Speed", 15f, "Flight speed (m/s)");
			Volume = _prefs.CreateEntry("Volume", 0.8f, "Engine volume");
			ParachutesOn = _prefs.CreateEntry("Parachutes", true, "Parachutes (hand on chest + trigger while falling)");
			ChuteGlide = _prefs.CreateEntry("ChuteGlide", 1.0f, "Parachute forward speed (x normal)");
			ChuteFall = _prefs.CreateEntry("ChuteFall", 1.0f, "Parachute falling speed (x normal)");
			CarryItems = _prefs.CreateEntry("CarryItems", true, "Loose items inside the plane fly along with it");

			// Unloading only leaves gunner view and cleans up Thermal. Loading a level empties
			// every per-level collection, so no plane, prop, rocket or crash timer carries over.
			BoneLib.Hooking.OnLevelUnloaded += () => { Gunner.Exit(); Thermal.OnLevelUnloaded(); };
			BoneLib.Hooking.OnLevelLoaded += _ =>
			{
				Planes.Clear();
				PropCarry.Clear();
				Weapons.Clear();
				Hurt.Clear();
				Parachute.Remove();
				RemoteChutes.Clear();
				Rpg.Clear();
				_downUntil.Clear();
			};
			BoneLib.Hooking.OnPlayerDeath += _ => Parachute.Remove();

			// Walking is blocked for as long as the gunner view is open.
			Selvetor.Patches.BlockWalkingWhile(() => Gunner.Active);
			CrashGuard.Track("AC-130 out", () => Planes.Any);
			CrashGuard.Track("AC-130 gunner view", () => Gunner.Active);
		}

		public override void OnLateInitializeMelon()
		{
			// Mods are detected by their registered name. If registration fails, the flag is
			// cleared, so every later Fusion branch is skipped.
			FusionLoaded = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
			if (FusionLoaded)
			{
				try { PlaneNet.Register(); Log.Msg("Fusion sync enabled."); }
				catch (Exception e)
				{
					FusionLoaded = false;
					Selvetor.Diagnostics.Report("AC130", "Multiplayer sync couldn't start (LabFusion version mismatch?): " + e.Message);
					Log.Warning("Fusion found but AC-130 sync could not register: " + e.Message);
				}
			}
			TimelineLoaded = RegisteredMelons.Any(m => m.Info.Name == "Timeline");
			if (TimelineLoaded)
			{
				try { PlaneTimeline.Register(); }
				catch (Exception e)
				{
					TimelineLoaded = false;
					Selvetor.Diagnostics.Report("AC130", "Timeline support couldn't start (Timeline version mismatch?): " + e.Message);
					Log.Warning("Timeline support unavailable: " + e.Message);
				}
			}
			// The menu is built last.
			CreateMenu();
		}

		private static void CreateMenu()
		{
			var p = Selvetor.IxvaVel.Menu.CreatePage("AC-130", new Color(0.6f, 0.65f, 0.7f), 0, true);
			p.CreateFunction("Spawn AC-130", Color.green, SpawnPlane);
			p.CreateFunction("Teleport Into AC-130", Color.cyan, TeleportIn);
			p.CreateFunction("Gunner View", Color.white, GunnerFromMenu);
			p.CreateFunction("Despawn My AC-130", Color.yellow, DespawnPlane);
			p.CreateBool("Equip Stinger (Lock-On)", new Color(0.6f, 0.8f, 0.3f), false, Rpg.SetEquipped);
			p.CreateBool("Items Fly With The Plane", Color.white, CarryItems.Value, v => { CarryItems.Value = v; Save(); });
			p.CreateBool("Parachutes", Color.white, ParachutesOn.Value, v => { ParachutesOn.Value = v; if (!v) Parachute.Remove(); Save(); });
			p.CreateFloat("Parachute Glide Speed (x)", Color.white, ChuteGlide.Value, 0.25f, 0.25f, 5f, v => { ChuteGlide.Value = v; Save(); });
			p.CreateFloat("Parachute Fall Speed (x)", Color.white, ChuteFall.Value, 0.25f, 0.25f, 5f, v => { ChuteFall.Value = v; Save(); });
			p.CreateFunction("Cut Away Parachute", Color.red, Parachute.CutAway);
			p.CreateFunction("Set Orbit Center Here", Color.white, CenterHere);
			// The arguments after the value are step, minimum and maximum. For example, orbit
			// distance moves in 10 m steps between 30 and 600. Orbit changes go through
			// ApplyOrbit, which updates a live plane and saves.
			p.CreateFloat("Orbit Distance (m)", Color.white, OrbitRadius.Value, 10f, 30f, 600f, v => { OrbitRadius.Value = v; ApplyOrbit(); });
			p.CreateFloat("Altitude (m)", Color.white, Altitude.Value, 5f, 15f, 400f, v => { Altitude.Value = v; ApplyOrbit(); });
			p.CreateFloat("Speed (m/s)", Color.white, Speed.Value, 1f, 5f, 40f, v => { Speed.Value = v; ApplyOrbit(); });
			p.CreateFloat("Engine Volume", Color.white, Volume.Value, 0.1f, 0f, 1f, v => { Volume.Value = v; Save(); });
		}

		public override void OnFixedUpdate()
		{
			try
			{
				float dt = Time.fixedDeltaTime;
				// Planes step first, so the prop and rider carry steps that follow see this step's
				// plane poses.
				foreach (var plane in Planes.All) plane.Step(dt);
				PropCarry.Find();
				Carry.FixedStep();
				PropCarry.Apply(dt);
				FinishCrashes();
				Parachute.FixedStep();
			}
			catch (Exception e) { Log.Warning("Plane step failed: " + e.Message); }
		}

		public override void OnUpdate()
		{
			float dt = Time.deltaTime;
			try
			{
				Controls.Sample();
				foreach (var plane in Planes.All) plane.Frame(dt);
				Gunner.Tick(dt);
				// Touching the console only counts while the player is outside gunner view.
				if (!Gunner.Active) CheckConsoleTouch();
				Weapons.Update(dt);
				Rpg.Update(dt);
				Parachute.Update(dt);
				CheckBailOut(dt);
				RemoteChutes.Update(dt);
				Explosions.Update(dt);
			}
			catch (Exception e) { Log.Warning("AC-130 update failed: " + e.Message); }

			if (FusionLoaded)
			{
				try
				{
					// State is sent only for the player's own plane, and not while it is crashing
					// or Driven.
					if (Planes.Mine != null && !Planes.Mine.Crashing && !Planes.Mine.Driven && Time.time >= _nextNetSend)
					{
						_nextNetSend = Time.time + NetInterval;
						PlaneNet.SendState(Planes.Mine);
					}
					if (Parachute.Active && Time.time >= _nextChuteSend)
					{
						// ChuteInterval is 1/15 s, so the parachute pose goes out about 15 times a
						// second.
						_nextChuteSend = Time.time + ChuteInterval;
						PlaneNet.SendChute(true, Parachute.HarnessPos, Parachute.Yaw, Parachute.Roll, Parachute.OpenAmount);
					}
					if (Time.time >= _nextStaleCheck)
					{
						_nextStaleCheck = Time.time + 1f;
						Planes.DropStale();
					}
				}
				catch (Exception e) { Log.Warning("Fusion sync failed: " + e.Message); }
			}
			if (TimelineLoaded)
			{
				// Timeline is told whether any plane or parachute, local or remote, is present. If
				// this call throws, Timeline support stays off for the rest of the session.
				try { PlaneTimeline.Tick(Planes.Mine != null || Planes.Remote.Count > 0 || Parachute.Visible || RemoteChutes.Count > 0); }
				catch (Exception e) { TimelineLoaded = false; Log.Warning("Timeline support disabled: " + e.Message); }
			}
		}

		// True for a while after the owner's plane went down
		internal static bool RecentlyDowned(byte owner) => _downUntil.TryGetValue(owner, out var until) && Time.time < until;

		/// <summary>
		/// The local plane is identified by LocalId and remote planes by Owner, so both sides agree
		/// on the same byte.
		/// </summary>
		private static byte IdOf(Plane p) => p.Type == Plane.Kind.Local ? LocalId : p.Owner;

		private static Plane PlaneById(byte owner)
		{
			if (Planes.Mine != null && owner == LocalId) return Planes.Mine;
			return Planes.Remote.TryGetValue(owner, out var p) ? p : null;
		}

		internal static void OnRpgFired(Vector3 origin, Vector3 dir, Plane target, Heli.Heli heli = null)
		{
			// The target byte packs the target kind: 254 means a helicopter, 255 means no target,
			// and any other value is a plane owner. The helicopter owner and id are only
			// meaningful with 254.
			byte id = heli != null ? (byte)254 : (target != null ? IdOf(target) : (byte)255);
			byte ho = heli != null ? heli.Owner : (byte)0, hid = heli != null ? heli.Id : (byte)0;
			if (FusionLoaded) SafeNet(() => PlaneNet.SendRpg(origin, dir, id, ho, hid));
		}

		internal static void OnRemoteRpg(Vector3 origin, Vector3 dir, byte targetOwner, byte heliOwner, byte heliId)
		{
			Heli.Heli heli = null;
			// Helicopters are keyed as owner * 256 + id. For example, owner 3 and id 5 give 773.
			if (targetOwner == 254) Heli.HeliMod.Helis.TryGetValue(heliOwner * 256 + heliId, out heli);
			// Values 254 and 255 never resolve to a plane.
			Plane target = targetOwner >= 254 ? null : PlaneById(targetOwner);
			Rpg.Launch(origin, dir, target, false, heli);
			if (target != null) WarnRiders(target);
		}

		private static void WarnRiders(Plane p)
		{
			// The alert plays only for a local player riding or gunning that plane. It is placed
			// at the head, or at the plane if there is no head.
			if (Carry.Riding == p || Gunner.IsOn(p))
			{
				var h = Player.Head;
				Sounds.PlayAt("alert.wav", h != null ? h.position : p.Pos, 1f, 0f, 5f);
			}
		}

		internal static void OnPlaneHit(Plane p)
		{
			if (p == null || p.Crashing) return; // a salvo shouldn't restart the crash
			// The id is read before the crash starts, and the down message is sent once per crash.
			byte id = IdOf(p);
			p.StartCrash();
			WarnRiders(p);
			if (FusionLoaded) SafeNet(() => PlaneNet.SendDown(id));
		}

		internal static void OnRemoteDown(byte owner)
		{
			var p = PlaneById(owner);
			if (p == null || p.Crashing) return;
			p.StartCrash();
			WarnRiders(p);
		}

		private static void FinishCrashes()
		{
			foreach (var p in Planes.All)
			{
				// Planes are skipped until their crash sequence reports done.
				if (!p.Crashing || !p.CrashDone) continue;
				var c = p.Pos + Vector3.up * 2f;
				Explosions.Spawn(big: true, c);
				if (TimelineLoaded) { try { PlaneTimeline.OnShot(Weapon.PlaneBoom, c, Vector3.down); } catch { } }
				// The owner counts as recently downed for 15 s.
				_downUntil[IdOf(p)] = Time.time + 15f;
				// The player's own plane is unregistered and destroyed. Remote planes are handed
				// to Planes.OnRemoteRemoved.
				if (p == Planes.Mine)
				{
					Planes.Mine = null;
					p.Destroy();
				}
				else if (p.Type == Plane.Kind.Remote) Planes.OnRemoteRemoved(p.Owner);
				else p.Destroy();
				// Only one finished crash is handled per physics step.
				return;
			}
		}

		// ---- rider handling ----

		private static float _bailHeld;
		private static readonly Dictionary<byte, float> _downUntil = new Dictionary<byte, float>();

		private static void CheckBailOut(float dt)
		{
			// A rider bails out of the plane they ride. A gunner bails out of the plane nearest to
			// them.
			var plane = Carry.Riding ?? (Gunner.Active ? Planes.Nearest(PlayerPos()) : null);
			bool combo = Controls.Right.Secondary && Controls.Left.Primary;
			if (plane == null || !combo) { _bailHeld = 0f; return; }
			_bailHeld += dt;
			// The bail-out fires once per hold, on the frame the total passes 0.25 s. With dt 0.1
			// the totals are 0.1 and 0.2 (wait), then 0.3 (fire, since the previous total 0.2 <
			// 0.25), then 0.4 (skip). Releasing the combo resets the timer.
			if (_bailHeld < 0.25f || _bailHeld - dt >= 0.25f) return;

			if (Gunner.Active) Gunner.Exit();
			var rig = Player.RigManager;
			if (rig == null || plane.Root == null) return;
			// The player lands 3 m below and 17 m behind, measured in the plane's local space,
			// facing the plane's forward direction.
			rig.Teleport(plane.World(new Vector3(0, -3f, -17f)), plane.Forward);
			Notify(ParachutesOn.Value ? "Bailed out! Hand on chest + trigger to open your parachute" : "Bailed out!");
		}

		private static bool _consoleArmed = true;

		private static void CheckConsoleTouch()
		{
			var plane = Carry.Riding;
			// Leaving the plane re-arms the console touch.
			if (plane == null || Player.LeftHand == null || Player.RightHand == null) { _consoleArmed = true; return; }
			var screen = plane.World(PlaneModel.ConsoleScreen);
			float da = (Player.LeftHand.transform.position - screen).sqrMagnitude;
			float db = (Player.RightHand.transform.position - screen).sqrMagnitude;
			float minSqr = Mathf.Min(da, db);
			if (minSqr < 0.09f && _consoleArmed) // 30cm touch radius, re-arm after leaving it
			{
				_consoleArmed = false;
				Gunner.Enter(plane);
			}
			else if (minSqr > 0.0625f * 4.84f) _consoleArmed = true;
		}

		// ---- player actions ----

		private static void SpawnPlane()
		{
			if (Player.RigManager == null) return;
			var pos = Ground(PlayerPos());
			// Spawning replaces any plane the player already has out.
			Planes.Mine?.Destroy();
			var p = Plane.Create(Plane.Kind.Local, LocalId);
			// The orbit is set with snap true here, while CenterHere and ApplyOrbit pass false.
			p.SetOrbit(pos, OrbitRadius.Value, Altitude.Value, Speed.Value, 0f, snap: true);
			Planes.Mine = p;
			Carry.TeleportInto(p, PlaneModel.SpawnPoint);
			// The first state of the new plane is sent on the next frame.
			_nextNetSend = 0f;
			Notify("AC-130 spawned. Touch the green console screen (front left) to use the guns.");
		}

		/// <summary>Like DespawnPlane, but says nothing when there is no plane out.</summary>
		internal static void DespawnAfterReplay()
		{
			if (Planes.Mine == null) return;
			Planes.Mine.Destroy();
			Planes.Mine = null;
			if (FusionLoaded) SafeNet(PlaneNet.SendRemove);
		}

		private static void DespawnPlane()
		{
			if (Planes.Mine == null) { Notify("You don't have an AC-130 out"); return; }
			Planes.Mine.Destroy();
			Planes.Mine = null;
			if (FusionLoaded) SafeNet(PlaneNet.SendRemove);
		}

		private static void TeleportIn()
		{
			var p = Planes.Nearest(PlayerPos());
			if (p == null) { Notify("No AC-130 flying - spawn one first"); return; }
			// A random offset of -0.8 to 0 m sideways and ±3 m lengthwise spreads out arrival
			// points in the cabin.
			Carry.TeleportInto(p, PlaneModel.SpawnPoint + new Vector3(
				UnityEngine.Random.Range(-0.8f, 0f), 0f, UnityEngine.Random.Range(-3f, 3f)));
		}

		private static void GunnerFromMenu()
		{
			var plane = Carry.Riding ?? Planes.Nearest(PlayerPos());
			if (plane == null) { Notify("No AC-130 flying - spawn one first"); return; }
			Gunner.Enter(plane);
		}

		private static void CenterHere()
		{
			if (Planes.Mine == null) { Notify("Spawn your AC-130 first"); return; }
			var p = Planes.Mine;
			// Only the centre moves. Radius, altitude, speed and current angle are kept.
			p.SetOrbit(Ground(PlayerPos()), p.TargetRadius, p.TargetAltitude, p.Speed, p.Angle, snap: false);
			Notify("Orbit moving to here");
		}

		private static void ApplyOrbit()
		{
			var p = Planes.Mine;
			// Saves the preferences even when no plane is out.
			if (p != null) p.SetOrbit(p.TargetCenter, OrbitRadius.Value, Altitude.Value, Speed.Value, p.Angle, snap: false);
			Save();
		}

		private static Vector3 PlayerPos()
		{
			var rig = Player.RigManager;
			// Uses the physics rig's centre of pressure, then the head, then the world origin.
			if (rig?.physicsRig?.centerOfPressure != null) return rig.physicsRig.centerOfPressure.position;
			return Player.Head != null ? Player.Head.position : Vector3.zero;
		}

		private static Vector3 Ground(Vector3 from)
		{
			// Casts 1000 m straight down from 0.5 m above the point. If nothing is hit, the point
			// itself is returned.
			return Weapons.Cast(from + Vector3.up * 0.5f, Vector3.down, 1000f, out var hit) ? hit.point : from;
		}

		// ---- fusion ----

		const float ChuteInterval = 1f / 15f;

		internal static void OnLocalShot(Weapon w, Vector3 origin, Vector3 dir)
		{
			// Local shots go both to the network and to Timeline.
			if (FusionLoaded) SafeNet(() => PlaneNet.SendShot(w, origin, dir));
			if (TimelineLoaded) { try { PlaneTimeline.OnShot(w, origin, dir); } catch (Exception e) { Log.Warning("Timeline shot record failed: " + e.Message); } }
		}

		internal static void OnRemoteShot(Weapon w, Vector3 origin, Vector3 dir)
		{
			// Remote shots are replayed locally and recorded, but never sent on again.
			Weapons.Fire(w, origin, dir);
			Gunner.OnRemoteShot(w);
			if (TimelineLoaded) { try { PlaneTimeline.OnShot(w, origin, dir); } catch { } }
		}

		internal static void OnChute(bool open)
		{
			if (!FusionLoaded) return;
			// Clearing the timer makes the next frame send an open parachute straight away.
			// Closing sends one message with zero open amount.
			_nextChuteSend = 0f;
			if (!open) SafeNet(() => PlaneNet.SendChute(false, Parachute.HarnessPos, Parachute.Yaw, Parachute.Roll, 0f)); // tell the others to drop theirs
		}

		// ---- misc ----

		internal static void Notify(string message)
		{
			// If the notification cannot be shown, the message goes to the log.
			try { Notifier.Send(new Notification { Title = "AC-130", Message = message, PopupLength = 2.5f, ShowTitleOnPopup = true }); }
			catch { Log.Msg(message); }
		}

		// Only reached when Fusion is installed; any failure falls back to id 0
		private static byte SafeLocalId()
		{
			try { return PlaneNet.LocalId; } catch { return 0; }
		}

		/// <summary>
		/// Swallows send exceptions so that a network error cannot break the caller's game logic.
		/// </summary>
		private static void SafeNet(Action send)
		{
			try { send(); }
			catch (Exception e) { Log.Warning("Fusion send failed: " + e.Message); }
		}

		private static void Save()
		{
			_prefs.SaveToFile(false);
		}
	}
}
