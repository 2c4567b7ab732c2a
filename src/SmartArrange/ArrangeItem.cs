/*
 * One unit to arrange: a bounding box and the ids of the objects that move with it.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Acute.Cmd.SmartArrange
{
    public class ArrangeItem
    {
        public BoundingBox Box;
        public List<Guid> Ids = new List<Guid>();
    }
}
