// Stand-in for Inventor's material library: one library of a few materials with their densities.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Inventor.StandIn
{
    public sealed class StandInAssetLibraries : AssetLibraries
    {
        private readonly List<StandInAssetLibrary> m_libraries = new List<StandInAssetLibrary>
        {
            new StandInAssetLibrary("Inventor Material Library",
                new StandInAsset("Generic", 1.0),
                new StandInAsset("Steel", 7.85),
                new StandInAsset("Aluminum 6061", 2.70),
                new StandInAsset("ABS Plastic", 1.06))
        };

        public int Count => m_libraries.Count;

        public AssetLibrary this[object Index] => Index is int i
            ? m_libraries[i - 1]
            : m_libraries.FirstOrDefault(l => l.DisplayName == (string)Index) ?? throw new ArgumentException($"Library '{Index}' not found.");

        public IEnumerator GetEnumerator() => m_libraries.GetEnumerator();

        public StandInAsset FindMaterial(string name) =>
            m_libraries.SelectMany(l => l.Materials).FirstOrDefault(m => string.Equals(m.DisplayName, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Material '{name}' not found.");

        void AssetLibraries._VtblGap1_2() { }
    }

    public sealed class StandInAssetLibrary : AssetLibrary, AssetsEnumerator
    {
        internal StandInAssetLibrary(string displayName, params StandInAsset[] materials)
        {
            DisplayName = displayName;
            Materials = materials.ToList();
        }

        /// <summary>
        /// Gives the enum's default value rather than the asset-library object type that Inventor
        /// reports for a library.
        /// </summary>
        public ObjectTypeEnum Type => default;
        public string DisplayName { get; set; }
        public AssetsEnumerator MaterialAssets => this;
        public int Count => Materials.Count;
        public Asset this[object Index] => Index is int i ? Materials[i - 1] : Materials.First(m => m.DisplayName == (string)Index);
        internal List<StandInAsset> Materials { get; }

        public IEnumerator GetEnumerator() => Materials.GetEnumerator();

        void AssetLibrary._VtblGap1_3() { }
        void AssetLibrary._VtblGap2_4() { }
        void AssetsEnumerator._VtblGap1_2() { }
    }

    public sealed class StandInAsset : Asset
    {
        internal StandInAsset(string displayName, double density)
        {
            DisplayName = displayName;
            Density = density;
        }

        public string DisplayName { get; set; }
        public string Name => DisplayName;

        /// <summary>Grams per cubic centimetre.</summary>
        public double Density { get; }

        /// <summary>
        /// Enumerates nothing, whereas Inventor's Asset enumerates its AssetValue objects.
        /// </summary>
        public IEnumerator GetEnumerator() => Enumerable.Empty<object>().GetEnumerator();

        void Asset._VtblGap1_12() { }
        void Asset._VtblGap2_4() { }
    }
}
