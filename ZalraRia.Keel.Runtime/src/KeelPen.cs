/*
 * Builds a livestock pen of wood-pole posts, wood-beam rails and box colliders onto a ship, then
 * runs it on each live ship. Build measures the hull's deck and rail heights by raycasting copies
 * of its colliders. It then lays out side fences with a gap for each gate, raised lip colliders,
 * and two hinged gates with optional boarding ramps, and tags each gate collider with a
 * KeelPenGate. At runtime Update reads each gate's flag from the ship's ZDO and re-poses a gate
 * only when that flag changes. It also raises the lips when PenRules allows at the current speed,
 * and every half second keeps one provider lease in step with capacity, scale and session.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Keel.Catalog;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Performance;
using ZalraRia.Cyribex.Crucible;
using Jotunn.Managers;
using UnityEngine;

namespace ZalraRia.Keel.Runtime;

internal sealed class KeelPen : MonoBehaviour
{
	/// <summary>
	/// Gates, ClosedHinges, OpenHinges, OpenStretch and Boarding are parallel arrays indexed by
	/// gate; Build fills each with two entries, and Pose tolerates shorter hinge or boarding
	/// arrays.
	/// </summary>
	[SerializeField]
	internal Transform[] Gates = Array.Empty<Transform>();
	/// <summary>
	/// Containment colliders toggled as a group by Update: tall walls above every rail plus one
	/// panel across each gate gap.
	/// </summary>
	[SerializeField]
	internal BoxCollider[] Lips = Array.Empty<BoxCollider>();
	/// <summary>
	/// Pen volume in the pen root's local space, passed to the provider on registration; it spans
	/// the fence height plus 0.4 below and above.
	/// </summary>
	[SerializeField]
	internal Bounds Box;
	[SerializeField]
	internal Vector3[] ClosedHinges = Array.Empty<Vector3>();
	[SerializeField]
	internal Vector3[] OpenHinges = Array.Empty<Vector3>();
	/// <summary>
	/// Y scale for an open gate so its height becomes the ramp length, e.g. a 1.95 ramp on a 1.3
	/// fence gives 1.5.
	/// </summary>
	[SerializeField]
	internal float[] OpenStretch = Array.Empty<float>();
	[SerializeField]
	internal GameObject[] Boarding = Array.Empty<GameObject>();

	private Ship ship;
	private ZNetView view;
	/// <summary>
	/// Every collider under the pen, inactive ones included, cached once in Awake; SetCollision
	/// toggles them all together.
	/// </summary>
	private Collider[] collision = Array.Empty<Collider>();
	/// <summary>
	/// Pens are added in Awake and removed in OnDestroy; Shutdown walks this set.
	/// </summary>
	private static readonly HashSet<KeelPen> instances = new HashSet<KeelPen>();
	private IDisposable lease;
	private Tuple<Func<ZNetView, Bounds, int, IDisposable>, Func<UnityEngine.Vector3, Tuple<ZNetView, int, bool>>> provider;
	/// <summary>
	/// Capacity, scale and session generation recorded with the current lease; a change to any of
	/// them makes RegisterPen drop and renew it.
	/// </summary>
	private int registeredCapacity = -1;
	private Vector3 registeredScale;
	private long generation = -1;
	/// <summary>
	/// Realtime at which RegisterPen may next query the capability registry.
	/// </summary>
	private double nextProvider;
	/// <summary>
	/// Shared by registration and disposal failures, so only the first failure of either kind is
	/// logged per pen.
	/// </summary>
	private bool warned;
	/// <summary>
	/// Used through Changed and Reset so collider state is applied on transitions rather than every
	/// frame.
	/// </summary>
	private readonly ChangeGate<bool> collisionOn = new ChangeGate<bool>();
	private readonly ChangeGate<bool> lipOn = new ChangeGate<bool>();
	/// <summary>
	/// gateOpen holds this frame's ZDO flags; posed holds the state Pose last applied per gate, -1
	/// meaning not yet posed.
	/// </summary>
	private bool[] gateOpen = Array.Empty<bool>();
	private int[] posed = Array.Empty<int>();

	internal ZNetView View => view;

	/// <summary>
	/// When false, Update releases the lease and disables all pen collision.
	/// </summary>
	internal bool Live =>
		Plugin.Ready && KeelCatalog.Active && view != null && view.IsValid() &&
		ship != null;

	/// <summary>
	/// Zero without a ship or rigidbody; otherwise the body's velocity components reduced by
	/// PenRules.RestSpeed.
	/// </summary>
	internal float Speed
	{
		get
		{
			if (ship == null || ship.m_body == null) return 0.0F;
			Vector3 velocity = ship.m_body.linearVelocity;
			return PenRules.RestSpeed(velocity.x, velocity.y, velocity.z);
		}
	}

	/// <summary>
	/// Two ZDO keys, one per gate, hashed once; Open therefore accepts only gate 0 or 1.
	/// </summary>
	private static readonly int[] gateHashes = BuildGateHashes();

	private static int[] BuildGateHashes()
	{
		int[] hashes = new int[2];
		for (int gate = 0; gate < hashes.Length; gate++)
		{
			hashes[gate] = PenRules.GateKey(gate).GetStableHashCode();
		}
		return hashes;
	}

	/// <summary>
	/// Reads the gate flag stored on the ship's ZDO; false when the view is missing or invalid.
	/// </summary>
	internal bool Open(int gate)
	{
		return view != null && view.IsValid() && view.GetZDO().GetBool(gateHashes[gate]);
	}

	/// <summary>
	/// World position of the closed hinge, which stays put while the gate swings; falls back to the
	/// gate's current position when no hinge was recorded.
	/// </summary>
	internal Vector3 GatePoint(int gate)
	{
		return gate < ClosedHinges.Length ?
			transform.TransformPoint(ClosedHinges[gate]) : Gates[gate].position;
	}

	/// <summary>
	/// Returns true when the ship type needs no pen or the pen was built, false when the wood
	/// meshes are unusable or construction threw; a throw destroys the partial pen and logs a
	/// warning.
	/// </summary>
	internal static bool Build(GameObject root, ShipType type)
	{
		if (!type.HasPen) return true;
		GameObject woodPole = PrefabManager.Instance.GetPrefab("wood_pole");
		GameObject woodBeam = PrefabManager.Instance.GetPrefab("wood_beam");
		MeshFilter member = woodPole != null ? woodPole.GetComponentInChildren<MeshFilter>(true) : null;
		MeshFilter beam = woodBeam != null ? woodBeam.GetComponentInChildren<MeshFilter>(true) : null;
		if (member == null || beam == null || member.sharedMesh == null ||
			beam.sharedMesh == null || member.GetComponent<MeshRenderer>() == null ||
			beam.GetComponent<MeshRenderer>() == null)
		{
			return false;
		}
		// Member divides by every bound extent, so a zero, negative, infinite or NaN size would
		// give a broken scale.
		if (!Usable(member.sharedMesh.bounds.size) || !Usable(beam.sharedMesh.bounds.size))
		{
			return false;
		}
		GameObject penRoot = new GameObject("Keel deck pen");
		// The root stays inactive while parts are added, so KeelPen.Awake runs only at the
		// SetActive below and caches every collider built here.
		penRoot.SetActive(false);
		penRoot.transform.SetParent(root.transform, false);
		try
		{
			KeelPen pen = penRoot.AddComponent<KeelPen>();
			// Small byrding 2.0 by 3.0, other ships 2.4 by 6.4; only the big busse gets the taller
			// 1.8 fence.
			float width = type.Ship == KeelShip.SmallByrding ? 2.0F : 2.4F;
			float length = type.Ship == KeelShip.SmallByrding ? 3.0F : 6.4F;
			float height = type.Ship == KeelShip.BigBusse ? 1.8F : 1.3F;
			float half = width / 2.0F;
			float halfLength = length / 2.0F;
			float penSide = 1.6F;
			List<(float, float)>[] rails;
			// Measure throws when the deck cannot be found, which ends in the catch below.
			float deck = Measure(root, half, out rails);
			pen.Box = new Bounds(new Vector3(0, deck + height / 2, 0),
				new Vector3(width, height + 0.8F, length));
			List<BoxCollider> lips = new List<BoxCollider>();
			// For each side at x = ±half: a post at each corner, a fence on both sides of the gate
			// gap, an end wall, and two 2.0 tall lips over the rails.
			foreach (float side in new[] { -1F, 1F })
			{
				foreach (float end in new[] { -1F, 1F })
				{
					Member(penRoot.transform, member, new Vector3(side * half, deck + height / 2, end * halfLength),
						Vector3.up, height, 0.14F);
					// Each side fence is split around a centred penSide gap; with length 6.4 each
					// segment is 2.4 long and centred at z ±2.0, leaving z -0.8 to 0.8 open for
					// the gate.
					float segment = (length - penSide) / 2.0F;
					Vector3 center = new Vector3(side * half, deck + height / 2, end * (penSide / 2.0F + segment / 2.0F));
					Fence(penRoot.transform, beam, center, segment, height, true);
				}
				// Here side picks the end wall at z = ±halfLength, spanning the full width.
				Vector3 sideRail = new Vector3(0, deck + height / 2, side * halfLength);
				Fence(penRoot.transform, beam, sideRail, width, height, false);
				lips.Add(Block(penRoot.transform, new Vector3(side * half, deck + height + 1.0F, 0),
					new Vector3(0.12F, 2.0F, length)));
				lips.Add(Block(penRoot.transform, new Vector3(0, deck + height + 1.0F, side * halfLength),
					new Vector3(width, 2.0F, 0.12F)));
			}
			// Panels filling each gate gap, enabled with the other lips so a raised lip also
			// blocks the gate openings.
			foreach (float side in new[] { -1F, 1F })
			{
				lips.Add(Block(penRoot.transform, new Vector3(side * half, deck + height / 2, 0),
					new Vector3(0.12F, height, penSide)));
			}
			pen.Lips = lips.ToArray();
			pen.Gates = new Transform[2];
			pen.ClosedHinges = new Vector3[2];
			pen.OpenHinges = new Vector3[2];
			pen.OpenStretch = new float[2];
			pen.Boarding = new GameObject[2];
			float floor = 0.1F;
			(float center, float thickness) solid = PenRules.FloorSolid(deck);
			Block(penRoot.transform, new Vector3(0, solid.center, 0), new Vector3(width, solid.thickness, length));
			// Gate 0 hangs on the -x side and gate 1 on +x, matching rails[0] and rails[1] from
			// Measure; each gate's origin is its bottom edge at deck height.
			for (int index = 0; index < pen.Gates.Length; index++)
			{
				float outward = index == 0 ? -1F : 1F;
				GameObject gateObject = new GameObject("Keel gate " + index);
				gateObject.transform.SetParent(penRoot.transform, false);
				gateObject.transform.localPosition = new Vector3(outward * half, deck, 0);
				pen.Gates[index] = gateObject.transform;
				RampPose ramp = PenRules.OpenRamp(half, deck, height, rails[index]);
				pen.ClosedHinges[index] = gateObject.transform.localPosition;
				// The open pose moves the hinge to the ramp's hinge point and, through
				// OpenStretch, lengthens the gate to the ramp length.
				pen.OpenHinges[index] = new Vector3(outward * ramp.HingeOut, ramp.HingeHeight, 0);
				pen.OpenStretch[index] = ramp.Length / height;
				float reach = PenRules.FloorReach(half, ramp);
				// Where the ramp lands beyond the pen side, a 0.1 thick strip with its top at deck
				// level bridges from half to reach; half 1.2 and reach 1.8 give a 0.6 wide strip
				// centred at 1.5.
				if (reach > half + 0.01F)
				{
					Block(penRoot.transform, new Vector3(outward * (half + reach) / 2.0F, deck - floor / 2.0F, 0),
						new Vector3(reach - half, floor, penSide));
				}
				// A boarding run over the rail is built only when it has real rise and length; it
				// starts hidden and Pose shows it while the gate is open.
				if (ramp.BoardingRise > 0.01F && ramp.BoardingLength > 0.05F)
				{
					GameObject boarding = new GameObject("Keel gate " + index + " boarding");
					boarding.transform.SetParent(penRoot.transform, false);
					boarding.transform.localPosition = new Vector3(outward * ramp.BoardingStart, deck, 0);
					float turn = PenRules.BoardingAngle(index, ramp);
					boarding.transform.localRotation = Quaternion.Euler(0, 0, turn);
					float runLength = ramp.BoardingLength;
					float runWidth = penSide - 0.1F;
					for (int plank = 0; plank < 8; plank++)
					{
						Member(boarding.transform, beam, new Vector3(0,
							runLength / 2.0F, (plank - 3.5F) * runWidth / 8.0F),
							Vector3.up, runLength, runWidth / 8.0F);
					}
					Block(boarding.transform,
						new Vector3(0, runLength / 2.0F, 0), new Vector3(0.15F, runLength, runWidth));
					boarding.SetActive(false);
					pen.Boarding[index] = boarding;
				}
				// A ramp that is too steep is still built; the warning only reports the slope.
				if (!ramp.Walkable)
				{
					KeelCatalog.Warn("deck pen gate " + index,
						new InvalidOperationException("the boarding ramp over the rail is " + ramp.BoardingSlope.ToString("0") +
							" degrees, steeper than animals climb"));
				}
				// Eight planks of penSide/8 width, centred from z -0.7 to 0.7 for a 1.6 gap, make
				// the gate leaf; one solid collider carries the KeelPenGate that players interact
				// with.
				for (int plank = 0; plank < 8; plank++)
				{
					Member(gateObject.transform, beam, new Vector3(0, height / 2.0F,
						(plank - 3.5F) * penSide / 8.0F),
						Vector3.up, height, penSide / 8.0F);
				}
				Block(gateObject.transform, new Vector3(0, height / 2.0F, 0),
					new Vector3(0.15F, height, penSide)).gameObject.AddComponent<KeelPenGate>().Index = index;
			}
			penRoot.SetActive(true);
			return true;
		}
		catch (Exception exception)
		{
			Destroy(penRoot);
			KeelCatalog.Warn("deck pen construction", exception);
			return false;
		}
	}

	// Heights are local to the root, so a scaled hull cannot throw them off.
	private static float Measure(GameObject root, float penSide, out List<(float, float)>[] rails)
	{
		// Raycasts run against copies on a hidden, unsaved rig, which the finally block destroys
		// even when measuring throws.
		GameObject rig = new GameObject("Keel deck measurement");
		rig.hideFlags = HideFlags.HideAndDontSave;
		rig.layer = 2;
		try
		{
			List<Collider> measured = new List<Collider>();
			foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
			{
				// Disabled, trigger and inactive-branch colliders are skipped, as are shapes
				// CopyShape cannot copy.
				if (!collider.enabled || collider.isTrigger || !ActiveBelowRoot(collider.transform, root.transform)) continue;
				GameObject node = new GameObject(collider.name);
				node.layer = 2;
				node.transform.SetParent(rig.transform, false);
				node.transform.SetPositionAndRotation(
					collider.transform.position, collider.transform.rotation);
				// The rig has no parent and sits at the origin, so world position, rotation and
				// lossy scale reproduce each collider's placement.
				node.transform.localScale = collider.transform.lossyScale;
				Collider copy = CopyShape(collider, node);
				if (copy != null) measured.Add(copy);
			}
			// Pushes the new transforms to physics before Collider.Raycast is used on the copies.
			Physics.SyncTransforms();
			List<float> heights = new List<float>();
			// Four deck probes at x ±0.6, z ±1.4; the lower median plus 0.04 becomes the deck,
			// e.g. hits 0.9, 1.0, 1.0, 1.3 give 1.04, so one odd probe does not move it.
			foreach (float side in new[] { -0.6F, 0.6F })
			{
				foreach (float along in new[] { -1.4F, 1.4F })
				{
					float top = Highest(root, measured, new Vector3(side, 4, along));
					if (!float.IsNegativeInfinity(top)) heights.Add(top);
				}
			}
			if (heights.Count < 2)
			{
				throw new InvalidOperationException("native ship deck collider could not be measured");
			}
			heights.Sort();
			rails = new List<(float, float)>[] { new List<(float, float)>(), new List<(float, float)>() };
			for (int r = 0; r < rails.Length; r++)
			{
				// Each rail profile steps outward from penSide in 0.05 steps up to penSide + 4.0,
				// keeping the highest hit of three probes along z; offsets with no hit are left
				// out.
				for (int step = 1; step <= 80; step++)
				{
					float offset = penSide + step * 0.05F;
					float highest = float.NegativeInfinity;
					foreach (float along in new[] { -0.6F, 0F, 0.6F })
					{
						highest = Mathf.Max(highest,
							Highest(root, measured, new Vector3(r == 0 ? -offset : offset, 4, along)));
					}
					if (!float.IsNegativeInfinity(highest)) rails[r].Add((offset, highest));
				}
			}
			return heights[(heights.Count - 1) / 2] + 0.04F;
		}
		finally
		{
			DestroyImmediate(rig);
		}
	}

	/// <summary>
	/// Casts down the root's -up from a root-local point and returns the highest hit as a
	/// root-local height, or negative infinity on no hit; the 8 unit range scales with the root.
	/// </summary>
	private static float Highest(
		GameObject root, List<Collider> colliders, Vector3 from)
	{
		Ray ray = new Ray(root.transform.TransformPoint(from), -root.transform.up);
		float highest = float.NegativeInfinity;
		foreach (Collider collider in colliders)
		{
			if (collider.Raycast(ray, out RaycastHit hit, 8 * root.transform.lossyScale.y))
			{
				highest = Mathf.Max(highest, root.transform.InverseTransformPoint(hit.point).y);
			}
		}
		return highest;
	}

	// Only the branch that is actually active on this hull counts.
	private static bool ActiveBelowRoot(Transform node, Transform root)
	{
		// Checks activeSelf of each node from the collider up to, but not including, root;
		// reaching null means the node is not under root.
		for (Transform cursor = node; cursor != root; cursor = cursor.parent)
		{
			if (cursor == null || !cursor.gameObject.activeSelf) return false;
		}
		return true;
	}

	/// <summary>
	/// Copies box, mesh (when it has a mesh), sphere and capsule shapes; any other collider returns
	/// null and is ignored.
	/// </summary>
	private static Collider CopyShape(Collider original, GameObject node)
	{
		if (original is BoxCollider box)
		{
			BoxCollider copy = node.AddComponent<BoxCollider>();
			copy.center = box.center;
			copy.size = box.size;
			return copy;
		}
		if (original is MeshCollider mesh && mesh.sharedMesh != null)
		{
			MeshCollider copy = node.AddComponent<MeshCollider>();
			copy.cookingOptions = mesh.cookingOptions;
			copy.convex = mesh.convex;
			copy.sharedMesh = mesh.sharedMesh;
			return copy;
		}
		if (original is SphereCollider sphere)
		{
			SphereCollider copy = node.AddComponent<SphereCollider>();
			copy.center = sphere.center;
			copy.radius = sphere.radius;
			return copy;
		}
		if (original is CapsuleCollider capsule)
		{
			CapsuleCollider copy = node.AddComponent<CapsuleCollider>();
			copy.center = capsule.center;
			copy.radius = capsule.radius;
			copy.height = capsule.height;
			copy.direction = capsule.direction;
			return copy;
		}
		return null;
	}

	private static void Fence(
		Transform parent, MeshFilter mesh, Vector3 center, float length, float height, bool alongZ)
	{
		// Two beams a quarter of the height above and below the centre, with one solid collider
		// covering the whole fence face.
		Vector3 direction = alongZ ? Vector3.forward : Vector3.right;
		Member(parent, mesh, center + Vector3.up * height * 0.25F, direction, length, 0.14F);
		Member(parent, mesh, center - Vector3.up * height * 0.25F, direction, length, 0.14F);
		Block(parent, center, alongZ ? new Vector3(0.14F, height, length) :
			new Vector3(length, height, 0.14F));
	}

	// A member is mapped by hand: its mesh axis to the requested direction,
	// its thickness onto the two cross-section axes, and the mesh bounds'
	// centre onto the requested centre.
	private static void Member(Transform parent, MeshFilter source, Vector3 center,
		Vector3 direction, float length, float thickness)
	{
		Mesh mesh = source.sharedMesh;
		Bounds bounds = mesh.bounds;
		// The longest bound axis is taken as the length axis, ties going to x then y; bounds 0.2 x
		// 2 x 0.2 with length 1.3 and thickness 0.14 give scale 0.7, 0.65, 0.7.
		bool alongX = bounds.size.x >= bounds.size.y && bounds.size.x >= bounds.size.z;
		bool alongY = !alongX && bounds.size.y >= bounds.size.z;
		int axis = alongX ? 0 : (alongY ? 1 : 2);
		Vector3 axisDirection = alongX ? Vector3.right : (alongY ? Vector3.up : Vector3.forward);
		Vector3 stretch = new Vector3(thickness / bounds.size.x, thickness / bounds.size.y, thickness / bounds.size.z);
		stretch[axis] = length / bounds.size[axis];
		GameObject piece = new GameObject("Keel wood");
		piece.transform.SetParent(parent, false);
		piece.transform.localRotation = Quaternion.FromToRotation(axisDirection, direction);
		piece.transform.localScale = stretch;
		piece.transform.localPosition =
			center - piece.transform.localRotation * Vector3.Scale(bounds.center, stretch);
		piece.AddComponent<MeshFilter>().sharedMesh = mesh;
		piece.AddComponent<MeshRenderer>().sharedMaterials = source.GetComponent<MeshRenderer>().sharedMaterials;
	}

	private static bool Usable(Vector3 size)
	{
		return size.x > 0 && size.y > 0 && size.z > 0 &&
			!float.IsInfinity(size.x) && !float.IsInfinity(size.y) && !float.IsInfinity(size.z);
	}

	private static BoxCollider Block(Transform parent, Vector3 center, Vector3 size)
	{
		GameObject part = new GameObject("Keel pen collision");
		part.transform.SetParent(parent, false);
		part.transform.localPosition = center;
		part.layer = LayerMask.NameToLayer("piece");
		BoxCollider collider = part.AddComponent<BoxCollider>();
		collider.size = size;
		return collider;
	}

	private void Awake()
	{
		// Runs when the pen becomes active, so ship, view and the collider cache reflect the
		// finished pen under its ship.
		instances.Add(this);
		ship = GetComponentInParent<Ship>();
		view = ship != null ? ship.GetComponent<ZNetView>() : null;
		collision = GetComponentsInChildren<Collider>(true);
	}

	private void Update()
	{
		if (!Live)
		{
			Release();
			ApplyCollision(false);
			return;
		}
		// posed starts at -1 per gate so the first live frame poses every gate whatever its flag.
		if (gateOpen.Length != Gates.Length) gateOpen = new bool[Gates.Length];
		if (posed.Length != Gates.Length)
		{
			posed = new int[Gates.Length];
			for (int index = 0; index < posed.Length; index++) posed[index] = -1;
		}
		for (int index = 0; index < Gates.Length; index++)
		{
			gateOpen[index] = Open(index);
			int state = gateOpen[index] ? 1 : 0;
			if (posed[index] != state)
			{
				Pose(index, gateOpen[index]);
				posed[index] = state;
			}
		}
		bool lip = PenRules.LipActive(Speed,
			Plugin.Settings.Get<float>(KeelSettings.Pens.ContainmentSpeed), PenRules.EveryGateClosed(gateOpen));
		// Collision is applied before the lip check: enabling it turns on every cached collider,
		// lips included, and resets lipOn so the check below sets the lips back to the wanted
		// state.
		ApplyCollision(true);
		if (lipOn.Changed(lip))
		{
			foreach (BoxCollider structure in Lips) structure.enabled = lip;
		}
		RegisterPen();
	}

	private void Pose(int i, bool open)
	{
		Transform gate = Gates[i];
		// Only gates with all three hinge entries move and stretch; others just rotate by
		// PenRules.GateAngle about local z.
		bool hinged = i < ClosedHinges.Length && i < OpenHinges.Length && i < OpenStretch.Length;
		if (hinged) gate.localPosition = open ? OpenHinges[i] : ClosedHinges[i];
		gate.localRotation = Quaternion.Euler(0F, 0F, PenRules.GateAngle(i, open));
		gate.localScale = open && hinged && OpenStretch[i] > 0F ? new Vector3(1F, OpenStretch[i], 1F) : Vector3.one;
		GameObject boarding = i < Boarding.Length ? Boarding[i] : null;
		if (boarding != null) boarding.SetActive(open);
	}

	private void SetCollision(bool enabled)
	{
		foreach (Collider collider in collision) collider.enabled = enabled;
	}

	private void ApplyCollision(bool enabled)
	{
		if (!collisionOn.Changed(enabled)) return;
		SetCollision(enabled);
		// A fresh structure may still want the lip raised, so make the dependent
		// gate reconcile on the next speed report instead of comparing a stale
		// value.
		lipOn.Reset();
	}

	private void RegisterPen()
	{
		// Throttled to one check every half second of real time.
		if (Time.realtimeSinceStartupAsDouble < nextProvider) return;
		nextProvider = Time.realtimeSinceStartupAsDouble + 0.5;
		CapabilityRegistry capabilities = ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities;
		IReadOnlyList<CapabilityMetadata> providers = capabilities.Providers("cyribex.livestock.pens");
		Tuple<Func<ZNetView, Bounds, int, IDisposable>, Func<Vector3, Tuple<ZNetView, int, bool>>> resolved = null;
		// A provider is resolved only when exactly one is registered for the pen capability and
		// its owner matches; otherwise resolved stays null and any held lease is released below.
		if (providers.Count == 1 && providers[0].Owner == "com.cyribex.shepherd")
		{
			capabilities.TryResolve("cyribex.livestock.pens", new Version(1, 0), out resolved);
		}
		// Capacity is 0 for ship prefabs not found in the catalog.
		ShipType type = ShipCatalog.TryGetByPrefab(Utils.GetPrefabName(ship.gameObject), out ShipType named) ? named : null;
		int capacity = type != null ? Plugin.Settings.Get<int>(KeelSettings.Catalog(type.Ship).PenCapacity) : 0;
		Vector3 scale = ship.transform.lossyScale;
		long current = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
		// The lease is kept while the same provider, capacity, scale and session generation hold.
		if (provider == resolved && lease != null && capacity == registeredCapacity &&
			scale == registeredScale && generation == current)
		{
			return;
		}
		Release();
		if (resolved == null) return;
		try
		{
			// State is recorded only after a successful lease; on a throw lease stays null, so the
			// next check tries again.
			lease = resolved.Item1(view, Box, PenRules.HerdLimit(capacity));
			provider = resolved;
			registeredCapacity = capacity;
			registeredScale = scale;
			generation = current;
		}
		catch (Exception exception)
		{
			if (!warned) KeelCatalog.Warn("Shepherd pen registration", exception);
			warned = true;
		}
	}

	private void Release()
	{
		// Disposal failures are logged once and swallowed; lease and provider are cleared either
		// way so the next RegisterPen starts fresh.
		try { lease?.Dispose(); }
		catch (Exception exception)
		{
			if (!warned) KeelCatalog.Warn("Shepherd pen disposal", exception);
			warned = true;
		}
		lease = null;
		provider = null;
	}

	private void OnDisable()
	{
		Release();
	}

	private void OnDestroy()
	{
		Release();
		instances.Remove(this);
	}

	internal static void Shutdown()
	{
		// Iterates a copy of the set; destroyed pens still listed compare equal to null and are
		// skipped.
		foreach (KeelPen pen in new List<KeelPen>(instances))
		{
			if (pen == null) continue;
			pen.Release();
			pen.SetCollision(false);
			// Resetting both change gates makes the next live Update reapply collision and lips
			// from scratch.
			pen.collisionOn.Reset();
			pen.lipOn.Reset();
		}
	}
}
