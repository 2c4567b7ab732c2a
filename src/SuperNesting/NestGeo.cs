/*
 * Holds the data for one part being nested: its outline, polyline and holes, its member object IDs
 * split into cut, ride-along and delete groups, and its layer slot, quantity, rotation mode, pool,
 * batch and sequence. NestPartUi keeps the review page's use, quantity and rotation choices for
 * one part.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Acute.Cmd.SuperNesting
{
    /// <summary>排版件:轮廓 + 多段线 + 成员对象 ID。</summary>
    public class NestPart
    {
        public Curve Outline;
        public List<Guid> CutIds = new List<Guid>();
        public List<Guid> RideIds = new List<Guid>();
        public List<Guid> DelIds = new List<Guid>();
        public List<List<Point3d>> Holes = new List<List<Point3d>>();
        public List<Point3d> Poly;
        public int LayerSlot;
        public int Qty = 1;
        public int RotMode;
        public int Pool = -1;
        public int Batch;
        public int Seq = 1;
        public IEnumerable<Guid> CopyMembers { get { return CutIds.Concat(RideIds); } }  // 复制模式:只含切 + 附随成员
        /// <summary>
        /// Order is cut members, then ride-along members, then delete members. Unlike CopyMembers,
        /// this also includes DelIds.
        /// </summary>
        public IEnumerable<Guid> AllMembers { get { return CutIds.Concat(RideIds).Concat(DelIds); } }
    }

    /// <summary>复核页件级设置。</summary>
    public class NestPartUi
    {
        public int Rot;
        public int Use = 1;
        public int Qty = 1;
    }
}
