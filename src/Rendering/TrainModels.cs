/*
 * Builds frozen 3D models of rail cars and locomotives, one for each car kind, by adding coloured
 * boxes, cylinders, balls, beams and flat quads to a MeshSet and then building it into one
 * Model3DGroup. Build reads the car's length and width and places every part relative to the car's
 * centre: X runs along the car from -length/2 to +length/2, Y rises from the rail at 0, and Z runs
 * across. Noses, headlamps and cab faces sit at +X. Shared helpers add wheels and the more
 * involved bodies. A rear cab is the forward cab mirrored in X.
 */
using System.Windows.Media;
using System.Windows.Media.Media3D;
using LocoSim.Models;

namespace LocoSim.Rendering;

/// <summary>
/// Builds a car's 3D model from blocks, cylinders and quads sized by the car's length and width.
/// Note positive Y goes UP here.
/// </summary>
public static class TrainModels
{
	/// <summary>
	/// Height of the overhead wire. The middle tram's pantograph knee sits halfway between the roof
	/// and this height: (15 + 27.5) / 2 = 21.25.
	/// </summary>
	const double WireAbove = 27.5;

	/// <summary>
	/// Meshes are rebuilt on every call. H and W are the half length and half width, so a part
	/// spanning -H..H runs the whole car and -W..W its whole width.
	/// </summary>
	public static Model3DGroup Build(CarKind kind)
	{
		var set = new MeshSet();
		var length = Car.LengthOf(kind);
		var width = Car.WidthOf(kind);
		var H = length / 2;
		var W = width / 2;
		// Set only for the rear cab variants; their forward geometry is built and then mirrored at
		// the end instead of being drawn a second time.
		bool flipAfter = false;

		switch (kind)
		{
			case CarKind.SteamLoco:
				{
					var black = set[0x1C1C1E];
					var brass = set[0xC9A14A];
					// running board, boiler with its brass bands, funnel and dome
					black.Block(-H, 2, -W + 1, H - 2, 6, W - 1);
					set[0x1A1A1C].Cylinder(new Point3D(-14, 12, 0), new Point3D(H - 3, 12, 0), 6.5, 14, cap: true);
					// A band goes every 9 units from x = -10 up to H - 4, and each is 0.8 long.
					// Their radius of 6.7 is just over the boiler's 6.5, so they stand proud of it
					// instead of sharing its surface.
					for (double x = -10; x < H - 4; x += 9)
					{
						brass.Cylinder(new Point3D(x, 12, 0), new Point3D(x + 0.8, 12, 0), 6.7, 14);
					}
					set[0x0E0E0E].Cylinder(new Point3D(H - 9, 17, 0), new Point3D(H - 9, 25, 0), 2.4, 10, cap: true);
					brass.Ball(new Point3D(2, 18.5, 0), 3, 3, 8);
					// cab with its overhanging roof and lit windows
					set[0x2B2B2E].Block(-H, 4, -W, -H + 16, 24, W);
					set[0x3A3A3E].Block(-H - 1, 24, -W - 1, -H + 17, 26, W + 1);
					// The lit panes reach 0.3 past each cab side, so they lie outside the walls
					// rather than on them, where coplanar faces would flicker.
					set[0xF2D66B, emissive: true].Block(-H + 12, 15, -W - 0.3, -H + 15, 19, W + 0.3);
					// buffer beam and headlamp
					set[0xB0281E].Block(H - 2, 2, -W, H, 7, W);
					set[0xFFF2B0, emissive: true].Cylinder(new Point3D(H - 3, 16, 0), new Point3D(H - 1.5, 16, 0), 1.8, 8, cap: true);
					foreach (var x in new[] { -6.0, 6, 18 })
					{
						Wheels(set, x, 5, width, 0x9B1D16);
					}
				}
				break;
			case CarKind.Tender:
				{
					var steel = set[0x1C1C1E];
					var coal = set[0x121214];
					steel.Block(-H, 2, -W, H, 15, W);
					coal.Block(-H + 3, 15, -W + 2, H - 6, 16, W - 2);
					// lumps heaped on the coal load
					for (int i = 0; i < 14; i++)
					{
						// The remainders keep every lump on the coal load. x runs from -H + 5 to
						// below -H + 5 + (length - 13) = H - 8, and z runs from -W + 3 to below W
						// - 3, both inside the coal block. i = 0, 3, 6, 9 and 12 take the first
						// colour, so five of the fourteen lumps differ. Fixed steps make the heap
						// the same on every build.
						set[i % 3 == 0 ? 0x3A3A40u : 0x1E1E22u].Ball(new Point3D(-H + 5 + (i * 7.3 % (length - 13)), 16.4, -W + 3 + (i * 3.7 % (width - 6))), 1.8, 1.4, 5);
					}
					foreach (var x in new[] { -H + 7, H - 7 })
					{
						Wheels(set, x, 3.5, width, 0x2A2A2A);
					}
				}
				break;
			case CarKind.Coach:
				Coach(set, length, width, 0x7A1F24, 0xC9B48A);
				break;
			case CarKind.Boxcar:
				{
					set[0x8E3A22].Block(-H, 3, -W, H, 18, W);
					set[0x6E2C18].Block(-H, 18, -W + 1, H, 19.5, W - 1);
					// roof walkway and the sliding door
					set[0x6A4428].Block(-H + 1, 19.5, -1.4, H - 1, 20.2, 1.4);
					set[0x5A2414].Block(-5, 5, -W - 0.3, 5, 16, W + 0.3);
					foreach (var x in new[] { -H + 7, H - 7 })
					{
						Wheels(set, x, 3.5, width, 0x2A2A2A);
					}
				}
				break;
			case CarKind.Caboose:
				{
					var body = set[0xB22A1E];
					var roof = set[0x3A3A3A];
					body.Block(-H + 3, 3, -W, H - 3, 16, W);
					roof.Block(-H, 2, -W, H, 3.5, W);
					// the cupola with its lit windows
					set[0x8E1F16].Block(-6, 16, -W + 2, 6, 23, W - 2);
					set[0xF2D66B, emissive: true].Block(-4, 18, -W + 1.7, 4, 21, W - 1.7);
					// marker lamp on the rear end
					set[0xE53935, emissive: true].Block(-H, 10, -2, -H + 0.6, 13, 2);
					foreach (var x in new[] { -H + 8, H - 8 })
					{
						Wheels(set, x, 3.5, width, 0x2A2A2A);
					}
				}
				break;
			case CarKind.PowerCar:
			case CarKind.PowerCarRear:
				Nose(set, length, width, 0xF4F6F8, stripe: 0x1F5FBF, top: 16, bottom: 7);
				flipAfter = kind == CarKind.PowerCarRear;
				break;
			case CarKind.HsCoach:
				set[0xF4F6F8].Block(-H, 3, -W, H, 17, W);
				set[0x1F5FBF].Block(-H, 6, -W - 0.2, H, 7.5, W + 0.2);
				set[0x1E2A38].Block(-H + 3, 10, -W - 0.3, H - 3, 14, W + 0.3);
				set[0xD9DEE3].Block(-H, 17, -W + 1.5, H, 18.5, W - 1.5);
				break;
			case CarKind.MonoCab:
			case CarKind.MonoCabRear:
				Nose(set, length, width, 0x1FA2A6, stripe: 0xF2F2F2, top: 18, bottom: -6);
				flipAfter = kind == CarKind.MonoCabRear;
				break;
			case CarKind.DieselLoco:
				Diesel(set, length, width);
				break;
			case CarKind.TramEnd:
			case CarKind.TramEndRear:
				TramEnd(set, length, width);
				flipAfter = kind == CarKind.TramEndRear;
				break;
			case CarKind.TramMiddle:
				TramMiddle(set, length, width);
				break;
			case CarKind.TrolleyCar:
				Trolley(set, length, width);
				break;
			case CarKind.SubwayCab:
			case CarKind.SubwayCabRear:
				Subway(set, length, width, cab: true);
				flipAfter = kind == CarKind.SubwayCabRear;
				break;
			case CarKind.SubwayCar:
				Subway(set, length, width, cab: false);
				break;
			case CarKind.MonoCar:
				set[0x1FA2A6].Block(-H, -6, -W, H, 18, W);
				set[0xF2F2F2].Block(-H, 3, -W - 0.2, H, 5, W + 0.2);
				set[0x1E2A38].Block(-H + 3, 8, -W - 0.3, H - 3, 14, W + 0.3);
				break;
		}

		var model = set.Build(false);
		if (flipAfter)
		{
			// a rear cab is the same cab mirrored to face backwards
			model.Transform = new ScaleTransform3D(-1, 1, 1);
		}
		// Freezing comes after the mirror transform is set, because a frozen Model3DGroup can no
		// longer be changed; once frozen, the model can be shared and used across threads.
		model.Freeze();
		return model;
	}

	/// <summary>
	/// Adds one wheel on each side at position x. The axle sits at height r, so each wheel's bottom
	/// touches the rail at y = 0. Each wheel is 2 thick and reaches 0.5 beyond the side of a body
	/// of width w.
	/// </summary>
	private static void Wheels(MeshSet m, double x, double r, double w, uint color)
	{
		m[color].Cylinder(new Point3D(x, r, -w / 2 - 0.5), new Point3D(x, r, -w / 2 + 1.5), r, 10, cap: true);
		m[color].Cylinder(new Point3D(x, r, w / 2 - 1.5), new Point3D(x, r, w / 2 + 0.5), r, 10, cap: true);
	}

	/// <summary>
	/// Shared coach body: sides, an outer band with a lit window strip just outside it, a roof with
	/// a ventilated centre strip, end blocks, and two wheel pairs 7 in from each end.
	/// </summary>
	private static void Coach(MeshSet m, double length, double width, uint body, uint band)
	{
		var H = length / 2;
		var W = width / 2;
		m[body].Block(-H, 3, -W, H, 17, W);
		m[band].Block(-H + 2, 9, -W - 0.2, H - 2, 14, W + 0.2);
		// lit window band
		m[0xF2D66B, emissive: true].Block(-H + 4, 10, -W - 0.35, H - 4, 13, W + 0.35);
		m[0x9A9690].Block(-H, 17, -W + 1, H, 18.6, W - 1);
		// a raised centre strip with ventilators along the roof
		m[0xA8A49E].Block(-H + 1, 18.6, -W + 3, H - 1, 19.4, W - 3);
		// Ventilators start at -H + 8 and repeat every 10 while x < H - 6.
		for (double x = -H + 8; x < H - 6; x += 10)
		{
			m[0x5A5650].Block(x - 1.2, 19.4, -0.7, x + 1.2, 20.2, 0.7);
		}
		// The end blocks start at -H - 0.5 and H - 1.5 and are 2 long, so each reaches 0.5 past
		// its end of the body.
		foreach (var d in new[] { -H - 0.5, H - 1.5 })
		{
			m[0x2A2826].Block(d, 4, -3, d + 2, 16, 3);
		}
		foreach (var x in new[] { -H + 7, H - 7 })
		{
			Wheels(m, x, 3.5, width, 0x2A2A2A);
		}
	}

	/// <summary>
	/// Hood-unit diesel: a frame that stops 3 short of the front, a long hood up to noseStart = H -
	/// 13, and a tapering nose from there to the tip at x = H, with the windscreen, windows, lamp
	/// and roof gear laid on top.
	/// </summary>
	private static void Diesel(MeshSet m, double length, double width)
	{
		var H = length / 2;
		var W = width / 2;
		var bodyBtm = 4.5;
		var bodyTop = 20.0;
		var noseStart = H - 13;
		m[0x2A2C2E].Block(-H, 2, -W, H - 3, bodyBtm, W);
		foreach (var x in new[] { -H + 8, -H + 14, H - 16, H - 10 })
		{
			Wheels(m, x, 2.8, width, 0x2A2A2A);
		}
		// long hood
		m[0xB9BEC4].Block(-H, bodyBtm, -W + 0.5, noseStart, bodyTop, W - 0.5);
		// nose: sloping trapezoid down to the tip
		var nose = m[0xC8302A];
		// The tip top is 55% of the body height above its bottom: 4.5 + 15.5 × 0.55 = 13.025. The
		// tip half-width is 70% of the hood's.
		var tipTop = bodyBtm + ((bodyTop - bodyBtm) * 0.55);
		var hw = W - 0.5;
		var tipHW = hw * 0.7;
		Point3D A(double y, double z)
		{
			return new Point3D(noseStart, y, z);
		}

		Point3D T(double y, double z)
		{
			return new Point3D(H, y, z);
		}

		// Slope and Half interpolate the nose's top height and half-width linearly from noseStart
		// to the tip, so parts laid on the nose follow it. Slope(noseStart) = 20 and Slope(H) =
		// 13.025; one unit in, Slope(noseStart + 1) = 20 − 6.975 / 13 ≈ 19.46.
		double Slope(double x)
		{
			return bodyTop + ((tipTop - bodyTop) * (x - noseStart) / (H - noseStart));
		}

		double Half(double x)
		{
			return hw + ((tipHW - hw) * (x - noseStart) / (H - noseStart));
		}

		// Four faces close the nose: the sloping top, the two sides and the flat front at x = H.
		nose.Quad(A(bodyTop, -hw), A(bodyTop, hw), T(tipTop, tipHW), T(tipTop, -tipHW));
		nose.Quad(A(bodyBtm, hw), T(bodyBtm, tipHW), T(tipTop, tipHW), A(bodyTop, hw));
		nose.Quad(A(bodyBtm, -hw), A(bodyTop, -hw), T(tipTop, -tipHW), T(bodyBtm, -tipHW));
		nose.Quad(T(bodyBtm, -tipHW), T(tipTop, -tipHW), T(tipTop, tipHW), T(bodyBtm, tipHW));
		// windscreen along the slope
		var near = noseStart + 1;
		// The windscreen spans noseStart + 1 to noseStart + 5.5. It is raised 0.2 above the slope
		// and inset 1 from each edge, so it lies just over the nose skin.
		var far = noseStart + 5.5;
		m[0x1E2A38].Quad(
			new Point3D(near, Slope(near) + 0.2, -Half(near) + 1),
			new Point3D(near, Slope(near) + 0.2, Half(near) - 1),
			new Point3D(far, Slope(far) + 0.2, Half(far) - 1),
			new Point3D(far, Slope(far) + 0.2, -Half(far) + 1));
		// A thin band, 0.6 long, at the front end of the hood where the nose begins.
		m[0xF2C230].Block(noseStart - 0.6, bodyBtm, -W + 0.3, noseStart, bodyTop, W - 0.3);
		// side windows and the band along the hood
		m[0x1E2A38].Block(noseStart - 7, 13, -W + 0.2, noseStart - 2, 17, W - 0.2);
		m[0xC8302A].Block(-H, 9, -W + 0.3, noseStart - 0.6, 11, W - 0.3);
		// The headlamp sits on the front face from tipTop − 3 to tipTop − 1, about 10.0 to 12.0.
		m[0xFFF2B0, emissive: true].Block(H - 0.3, tipTop - 3, -1.5, H + 0.2, tipTop - 1, 1.5);
		// roof fans, hatches and a short stack
		foreach (var x in new[] { -H + 6, -H + 12.5, -H + 19 })
		{
			m[0x232528].Cylinder(new Point3D(x, bodyTop, 0), new Point3D(x, bodyTop + 0.6, 0), 2.6, 12, cap: true);
		}
		foreach (var x in new[] { -6.4, -4.2 })
		{
			m[0x1A1C1E].Block(x, bodyTop, -1.2, x + 1.7, bodyTop + 1.8, 1.2);
		}
		m[0x3A3E42].Cylinder(new Point3D(noseStart - 3, bodyTop, 0), new Point3D(noseStart - 3, bodyTop + 1.8, 0), 0.9, 8, cap: true);
	}

	/// <summary>
	/// Streamlined cab used by power cars and monorail cabs. It is a box body up to noseStart = h −
	/// 22, then a five-faced nose tapering to the tip at x = h. Windows, stripe and side windows
	/// are placed at fractions of the body height. bottom can be negative, as for the monorail cab
	/// at -6.
	/// </summary>
	private static void Nose(MeshSet meshes, double length, double width, uint bodyColor, uint stripe, double top, double bottom)
	{
		var h = length / 2;
		var hw = width / 2;
		var noseStart = h - 22;
		var body = meshes[bodyColor];
		body.Block(-h, bottom, -hw, noseStart, top, hw);
		// For the power car (bottom 7, top 16), tipTop = 7 + 9 × 0.38 = 10.42. For the monorail
		// cab (-6, 18), it is -6 + 24 × 0.38 = 3.12. The tip is 45% as wide as the body.
		var tipTop = bottom + ((top - bottom) * 0.38);
		var tipHalf = hw * 0.45;
		Point3D A(double y, double z)
		{
			return new Point3D(noseStart, y, z);
		}

		Point3D T(double y, double z)
		{
			return new Point3D(h, y, z);
		}

		// Top, bottom, two sides and front face; together with the box they enclose the whole cab.
		body.Quad(A(top, -hw), A(top, hw), T(tipTop, tipHalf), T(tipTop, -tipHalf));
		body.Quad(A(bottom, -hw), T(bottom, -tipHalf), T(bottom, tipHalf), A(bottom, hw));
		body.Quad(A(bottom, hw), T(bottom, tipHalf), T(tipTop, tipHalf), A(top, hw));
		body.Quad(A(bottom, -hw), A(top, -hw), T(tipTop, -tipHalf), T(bottom, -tipHalf));
		body.Quad(T(bottom, -tipHalf), T(tipTop, -tipHalf), T(tipTop, tipHalf), T(bottom, tipHalf));
		double Slope(double x)
		{
			return top + ((tipTop - top) * (x - noseStart) / (h - noseStart));
		}

		double Half(double x)
		{
			return hw + ((tipHalf - hw) * (x - noseStart) / (h - noseStart));
		}

		var windows = meshes[0x1E2A38];
		var left = noseStart + 2;
		var right = noseStart + 10;
		windows.Quad(
			new Point3D(left, Slope(left) + 0.3, -Half(left) + 1),
			new Point3D(left, Slope(left) + 0.3, Half(left) - 1),
			new Point3D(right, Slope(right) + 0.3, Half(right) - 1),
			new Point3D(right, Slope(right) + 0.3, -Half(right) + 1));
		// The stripe starts 45% of the way up the body, so for the power car it is at 7 + 9 × 0.45
		// = 11.05. The side window band then runs from a sixth to a third of the height above it,
		// 12.55 to 14.05.
		var stripeBase = bottom + ((top - bottom) * 0.45);
		meshes[stripe].Block(-h, stripeBase, -hw - 0.2, noseStart, stripeBase + 1.6, hw + 0.2);
		// side window band behind the nose
		meshes[0x1E2A38].Block(-h + 4, stripeBase + ((top - bottom) / 6), -hw - 0.3, noseStart - 2, stripeBase + ((top - bottom) / 3), hw + 0.3);
		// headlights
		var lamps = meshes[0xFFF2B0, emissive: true];
		// Lamp strip across the tip, from 2 to 3.5 above the bottom and 0.5 inside the tip's
		// half-width.
		lamps.Block(h - 0.4, bottom + 2, -tipHalf + 0.5, h + 0.2, bottom + 3.5, tipHalf - 0.5);
	}

	/// <summary>
	/// Subway body. cab marks the driving car, which gets a shorter window band, doors moved back,
	/// a front face with windows and headlights, and a gangway only at the rear. A plain car has
	/// gangways at both ends.
	/// </summary>
	private static void Subway(MeshSet meshes, double length, double width, bool cab)
	{
		// stainless cars: silver body, a lighter roof strip and a red belt stripe
		var h = length / 2;
		var hw = width / 2;
		var floor = 3.0;
		var top = 18.0;
		var steel = meshes[0xC4CACF];
		steel.Block(-h, floor, -hw, h, top, hw);
		meshes[0xB4BABF].Block(-h + 0.5, top, -hw + 1, h - 0.5, top + 1, hw - 1);
		meshes[0xC8202C].Block(-h, 6, -hw - 0.15, h, 7.5, hw + 0.15);
		meshes[0x1E2A38].Block(-h + 3, 9, -hw - 0.2, h - (cab ? 6 : 3), 14, hw + 0.2);
		// Doors are spread evenly from -h + 6. On a plain car the last door lands at -h + 6 +
		// (length − 12) = h − 6; on a cab it lands at h − 9, which leaves room for the cab end.
		for (int i = 0; i < 4; i++)
		{
			// four doors along each side, each with its own window
			var x = -h + 6 + ((length - (cab ? 15 : 12)) * i / 3.0);
			meshes[0x8E969E].Block(x - 2.4, floor + 0.5, -hw - 0.3, x + 2.4, 15, hw + 0.3);
			meshes[0x1E2A38].Block(x - 1.8, 9.5, -hw - 0.4, x + 1.8, 14, hw + 0.4);
		}

		// roof equipment boxes
		foreach (var x in cab ? new[] { -h / 2, h / 4 - 2 } : new[] { -h / 2.0, h / 2 })
		{
			meshes[0x9AA2AA].Block(x - 5, top + 1, -3, x + 5, top + 2.6, 3);
		}

		meshes[0x2A2C2E].Block(-h + 2, 1, -hw + 1, h - 2, floor, hw - 1);
		foreach (var x in new[] { -h + 7, -h + 11, h - 11, h - 7 })
		{
			Wheels(meshes, x, 2.4, width, 0x2A2A2A);
		}

		if (cab)
		{
			// front cab face with its windows and headlights
			meshes[0xC8202C].Block(h - 0.1, floor, -hw + 0.2, h + 0.3, top, hw - 0.2);
			meshes[0x1E2A38].Block(h + 0.2, 10, -hw + 1.5, h + 0.5, 16, hw - 1.5);
			meshes[0xFFF2B0, emissive: true].Block(h + 0.3, 5, -hw + 1.2, h + 0.6, 6.6, -hw + 3.2);
			meshes[0xFFF2B0, emissive: true].Block(h + 0.3, 5, hw - 3.2, h + 0.6, 6.6, hw - 1.2);
		}
		// end gangways (both ends on connecting cars)
		foreach (var x in cab ? new[] { -h - 1.0 } : new[] { -h - 1.0, h })
		{
			// Each gangway is 1 long. The one starting at h sits just past the front end, and the
			// one at -h − 1 sits just past the rear.
			meshes[0x3A3E42].Block(x, floor + 1, -hw + 2, x + 1, top - 1, hw - 2);
		}
	}

	/// <summary>
	/// Middle tram section: body, window band and skirt, gangways at both ends, and a pantograph
	/// that reaches up to the overhead wire.
	/// </summary>
	private static void TramMiddle(MeshSet m, double l, double w)
	{
		var H = l / 2;
		var W = w / 2;
		var bodyTop = 15.0;
		m[0xEEF0F2].Block(-H, 1, -W, H, bodyTop, W);
		m[0x1E2A38].Block(-H + 2, 7, -W - 0.2, H - 2, 13, W + 0.2);
		m[0x1F5FAF].Block(-H, 1, -W - 0.15, H, 4, W + 0.15);
		// gangways at both ends
		foreach (var end in new[] { -H - 1, H })
		{
			m[0x3A3E42].Block(end, 2, -W + 1, end + 1, bodyTop - 1, W - 1);
		}
		// pantograph: arms from the roof to a knee, then up to the collector bar under the wire
		var panto = m[0x3E444A];
		var knee = (bodyTop + WireAbove) / 2;
		foreach (var z in new[] { -3.0, 3 })
		{
			// Each arm goes from the roof at x = -4, z = ±3, in to the knee at x = 2, z = ±1.5,
			// then back out to z = ±3 at height 27.1.
			panto.Beam(new Point3D(-4, bodyTop, z), new Point3D(2, knee, z * 0.5), 0.4, 0.4);
			panto.Beam(new Point3D(2, knee, z * 0.5), new Point3D(0, 27.1, z), 0.4, 0.4);
		}
		// The collector bar crosses at 27.1, which is 0.4 under WireAbove.
		panto.Beam(new Point3D(0, 27.1, -5), new Point3D(0, 27.1, 5), 0.5, 0.5);
	}

	private static void TramEnd(MeshSet m, double l, double w)
	{
		var H = l / 2;
		var W = w / 2;
		var floor = 1.0;
		var bodyTop = 15.0;
		// Only the last 6 units slope. The front face narrows to tipHalf = W - 1.5 and drops to tipTop =
		// bodyTop - 2.
		var noseStart = H - 6;
		Point3D A(double y, double z)
		{
			return new Point3D(noseStart, y, z);
		}

		Point3D T(double y, double z)
		{
			return new Point3D(H, y, z);
		}

		var cream = m[0xEEF0F2];
		cream.Block(-H, floor, -W, noseStart, bodyTop, W);
		var tipTop = bodyTop - 2;
		var tipHalf = W - 1.5;
		// Only the top and the two sides are quads over the sloped part; their tip edges meet the
		// front panels at x = H.
		cream.Quad(A(bodyTop, -W), A(bodyTop, W), T(tipTop, tipHalf), T(tipTop, -tipHalf));
		cream.Quad(A(floor, W), T(floor, tipHalf), T(tipTop, tipHalf), A(bodyTop, W));
		cream.Quad(A(floor, -W), A(bodyTop, -W), T(tipTop, -tipHalf), T(floor, -tipHalf));
		// windscreen above the coloured lower front
		m[0x1E2A38].Quad(T(5, -tipHalf + 0.3), T(tipTop - 0.5, -tipHalf + 0.3), T(tipTop - 0.5, tipHalf - 0.3), T(5, tipHalf - 0.3));
		// The front face at x = H is covered by this lower panel from the floor to y = 5 and by
		// the windscreen from 5 up to 0.5 under tipTop.
		m[0x1F5FAF].Quad(T(floor, -tipHalf), T(5, -tipHalf), T(5, tipHalf), T(floor, tipHalf));
		m[0x1E2A38].Block(-H + 2, 7, -W - 0.2, noseStart - 1, 13, W + 0.2);
		m[0x1F5FAF].Block(-H, floor, -W - 0.15, noseStart, 4, W + 0.15);
		// headlight pair
		m[0xFFF2B0, emissive: true].Block(H - 0.2, 3, -tipHalf + 1, H + 0.2, 4.2, -tipHalf + 3);
		m[0xFFF2B0, emissive: true].Block(H - 0.2, 3, tipHalf - 3, H + 0.2, 4.2, tipHalf - 1);
		m[0xC9CFD5].Block(-H + 5, bodyTop, -3, -H + 15, bodyTop + 2, 3);
		// The gangway is only at the rear end, x = -H, since the front end is the cab.
		m[0x3A3E42].Block(-H - 1, floor + 1, -W + 1, -H, bodyTop - 1, W - 1);
	}

	/// <summary>
	/// Trolley car: green sill, cream upper body with windows, end windows, an overhanging roof
	/// with a clerestory, lamps and steps at both ends, and a pole raked back from the roof to the
	/// wire.
	/// </summary>
	private static void Trolley(MeshSet m, double l, double w)
	{
		var H = l / 2;
		var W = w / 2;
		// lower green sill with cream panels above
		m[0x2E5E3A].Block(-H, 1, -W, H, 8, W);
		m[0xEDE3C8].Block(-H, 8, -W, H, 14, W);
		// Side windows start every 5.5 from -H + 3 while x < H - 4. Each is 4 wide, which leaves
		// 1.5 between panes.
		for (var x = -H + 3; x < H - 4; x += 5.5)
		{
			m[0x1E2A38].Block(x, 9, -W - 0.2, x + 4, 13, W + 0.2);
		}

		// end windows
		foreach (var x in new[] { -H - 0.2, H - 1 })
		{
			m[0x1E2A38].Block(x, 9, -W + 2, x + 1.2, 13, W - 2);
		}

		// roof with its raised clerestory
		m[0xB9B2A0].Block(-H - 0.5, 14, -W - 0.5, H + 0.5, 15.2, W + 0.5);
		m[0xA8A08C].Block(-H + 6, 15.2, -W + 3, H - 6, 16.6, W - 3);
		// headlights at both ends and the steps below them
		foreach (var x in new[] { -H - 0.3, H - 0.1 })
		{
			m[0xFFF2B0, emissive: true].Cylinder(new Point3D(x, 5, 0), new Point3D(x + 0.4, 5, 0), 1, 8, cap: true);
		}

		foreach (var x in new[] { -H - 1.5, H })
		{
			m[0x232323].Block(x, 0.8, -W + 1, x + 1.5, 2.5, W - 1);
		}

		// trolley pole raked back to the wire, with its wheel
		m[0x2A2A2A].Beam(new Point3D(4, 16.6, 0), new Point3D(-H - 4, 26.9, 0), 0.5, 0.5);
		// The pole's wheel is centred at 27.2 with radius 0.8, so it spans 26.4 to 28.0 and
		// reaches the wire height of 27.5. It sits 0.5 beyond the pole's top end at x = -H - 4.
		m[0x3A3A3A].Cylinder(new Point3D(-H - 4.5, 27.2, -0.5), new Point3D(-H - 4.5, 27.2, 0.5), 0.8, 8, cap: true);
	}
}
