/*
 * Plain data describing one item for sale, with no logic of its own; a new spec starts with a
 * stack limit of 10, a 90-degree rotation step and a gray icon colour.
 */
using System;
using UnityEngine;

namespace ZenroLix
{
    /// <summary>One item a mod adds: its name, price, how it is placed, its models and where it is sold.</summary>
    public sealed class ItemSpec
    {
        public string Id;
        public string Name;
        public string Description;
        public float Price;
        public PlaceKind Kind;
        public Func<GameObject> BuildModel;
        public Func<GameObject> IconModel;
        public string[] Stores;
        public bool NotSold;
        public bool SoldWithPrivonor;
        public float FitLift;
        public Bounds? FitBounds;
        public GameObject Template;
        public int StackLimit = 10;
        public float RotateStep = 90f;
        public Color IconColor = Color.gray;
    }
}
