/*
 * Declares embedded COM interop types for the VGCore object model: a subpath's start and end nodes
 * and its polyline, a layer's shapes and rectangle creation, and the enumeration of shape types.
 * ComImport with the Guid attribute binds each interface to the COM interface of that identity.
 * TypeIdentifier marks each type as an embedded type equivalent, matched by identity rather than
 * by assembly.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Corel.Interop.VGCore
{
	/// Type 'Corel.Interop.VGCore.IVGSubPath' from assembly 'Corel.Interop.VGCore, Version=2023.0.0.730, Culture=neutral, PublicKeyToken=null'
	[ComImport]
	[Guid("B058006A-9AA4-44FD-9547-4F91EB757AC4")]
	[TypeIdentifier]
	public interface IVGSubPath
	{
		/// <summary>
		/// DispId values bind members to the COM type's dispatch ids and must stay as they are.
		/// </summary>
		[DispId(1610743843)]
		Node StartNode
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743843)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[DispId(1610743844)]
		Node EndNode
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743844)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743852)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Curve GetPolyline([In] int CurvePrecision = 0);
	}

	/// Type 'Corel.Interop.VGCore.IVGLayer' from assembly 'Corel.Interop.VGCore, Version=2023.0.0.730, Culture=neutral, PublicKeyToken=null'
	[ComImport]
	[Guid("B0580040-9AA4-44FD-9547-4F91EB757AC4")]
	[TypeIdentifier]
	public interface IVGLayer
	{
		[DispId(1610743812)]
		Shapes Shapes
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743812)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743830)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Shape CreateRectangle([In] double Left, [In] double Top, [In] double Right, [In] double Bottom, [In] int CornerUL = 0, [In] int CornerUR = 0, [In] int CornerLR = 0, [In] int CornerLL = 0);
	}

	[TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrShapeType")]
	public enum cdrShapeType
	{
		/// <summary>
		/// cdrNoShape is 0 and each following member is one higher, ending with cdrEPSShape at 27,
		/// so members must not be inserted or reordered.
		/// </summary>
		cdrNoShape,
		cdrRectangleShape,
		cdrEllipseShape,
		cdrCurveShape,
		cdrPolygonShape,
		cdrBitmapShape,
		cdrTextShape,
		cdrGroupShape,
		cdrSelectionShape,
		cdrGuidelineShape,
		cdrBlendGroupShape,
		cdrExtrudeGroupShape,
		cdrOLEObjectShape,
		cdrContourGroupShape,
		cdrLinearDimensionShape,
		cdrBevelGroupShape,
		cdrDropShadowGroupShape,
		cdr3DObjectShape,
		cdrArtisticMediaGroupShape,
		cdrConnectorShape,
		cdrMeshFillShape,
		cdrCustomShape,
		cdrCustomEffectGroupShape,
		cdrSymbolShape,
		cdrHTMLFormObjectShape,
		cdrHTMLActiveObjectShape,
		cdrPerfectShape,
		cdrEPSShape
	}
}
