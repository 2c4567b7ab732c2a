/*
 * Declares a plain data holder with public mutable fields and no behaviour; its lists and vote
 * dictionary start empty rather than null.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;

namespace Acute.Cmd.SuperNesting
{
    public class NestUnit
    {
        public string Key;
        public int Slot;
        public bool IsBlock;
        public List<Curve> Curves = new List<Curve>();
        public List<Guid> Ids = new List<Guid>();
        public Dictionary<int, int> SlotVotes = new Dictionary<int, int>();
        /// <summary>
        /// Stays null until assigned, since it has no initializer.
        /// </summary>
        public Curve TracedOuter;
    }
}
