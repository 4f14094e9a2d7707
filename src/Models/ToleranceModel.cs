/*
 * Supplies size-banded tolerance tables. Each ToleranceModel covers a band from MinSize to MaxSize
 * and carries one tolerance per class, and ToleranceModelHelper picks the value for a chosen
 * ToleranceClass. InitializeDefaultTolerances builds the seven default bands, while
 * GetPropertyNames and GetProperties use reflection to expose the tolerance columns by leaving out
 * the two band limits.
 */
using System.Windows;
using System.Reflection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DimIQ.Models
{
    public static class ToleranceModelHelper
    {
        /// <summary>
        /// Maps each ToleranceClass to the matching property; for the 6 to 30 band, Medium returns
        /// 0.2 and VeryCoarse returns 1.0.
        /// </summary>
        public static double GetToleranceValue(ToleranceModel model, ToleranceClass toleranceClass)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            switch (toleranceClass)
            {
                case ToleranceClass.Fine:
                    return model.Fine;
                case ToleranceClass.Medium:
                    return model.Medium;
                case ToleranceClass.Coarse:
                    return model.Coarse;
                case ToleranceClass.VeryCoarse:
                    return model.VeryCoarse;
                default:
                    // Any enum value outside the four handled classes, such as a cast integer,
                    // ends here instead of returning a default.
                    throw new ArgumentOutOfRangeException(nameof(toleranceClass));
            }
        }
    }

    public class ToleranceModel : ViewModelBase
    {
        /// <summary>
        /// Holds the name of the VeryCoarse property, so it matches an entry returned by
        /// GetPropertyNames.
        /// </summary>
        public const string DEFAULT_TOL = "VeryCoarse";

        private double _minSize;
        private double _maxSize;
        private double _fine;
        private double _medium;
        private double _coarse;
        private double _veryCoarse;

        /// <summary>
        /// Both reflection methods drop the band limits listed here, so only tolerance columns
        /// remain.
        /// </summary>
        private static readonly HashSet<string> _excludedProperties = new HashSet<string>
        {
            "MinSize",
            "MaxSize"
        };

        /// <summary>
        /// Unlike GetProperties, this does not filter by type, so it names every public instance
        /// property, inherited ones included, except the two band limits.
        /// </summary>
        public static IReadOnlyList<string> GetPropertyNames()
        {
            return typeof(ToleranceModel)
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => !_excludedProperties.Contains(p.Name))
                .Select(p => p.Name)
                .ToList();
        }

        /// <summary>
        /// Keeps only double-typed properties besides the excluded limits, so each returned
        /// PropertyInfo can be read as a double from an instance.
        /// </summary>
        public static IEnumerable<PropertyInfo> GetProperties()
        {
            return typeof(ToleranceModel)
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => !_excludedProperties.Contains(p.Name) && p.PropertyType == typeof(double));
        }

        public double MinSize
        {
            get => _minSize;
            set { _minSize = value; OnPropertyChanged(nameof(MinSize)); }
        }

        public double MaxSize
        {
            get => _maxSize;
            set { _maxSize = value; OnPropertyChanged(nameof(MaxSize)); }
        }

        public double Fine
        {
            get => _fine;
            set { _fine = value; OnPropertyChanged(nameof(Fine)); }
        }

        public double Medium
        {
            get => _medium;
            set { _medium = value; OnPropertyChanged(nameof(Medium)); }
        }

        public double Coarse
        {
            get => _coarse;
            set { _coarse = value; OnPropertyChanged(nameof(Coarse)); }
        }

        public double VeryCoarse
        {
            get => _veryCoarse;
            set { _veryCoarse = value; OnPropertyChanged(nameof(VeryCoarse)); }
        }
        /// <summary>
        /// Creates fresh instances on each call, so callers may edit the returned models without
        /// altering the defaults returned later.
        /// </summary>
        public static IEnumerable<ToleranceModel> InitializeDefaultTolerances()
        {
            var tolerances = new List<ToleranceModel>
            {
                new ToleranceModel()
                {
                    // Bands are contiguous: each MaxSize equals the next MinSize, so a size such
                    // as 3 matches two bands and the comparison used by the caller decides which
                    // applies. Sizes below 0.5 or above 2000 match no band.
                    MinSize = 0.5, MaxSize = 3, Fine = 0.05, Medium = 0.1, Coarse = 0.2, VeryCoarse = 0.5
                },
                new ToleranceModel()
                {
                    MinSize = 3, MaxSize = 6, Fine = 0.05, Medium = 0.1, Coarse = 0.3, VeryCoarse = 0.5
                },
                new ToleranceModel()
                {
                    MinSize = 6, MaxSize = 30, Fine = 0.1, Medium = 0.2, Coarse = 0.5, VeryCoarse = 1.0
                },
                new ToleranceModel()
                {
                    MinSize = 30, MaxSize = 120, Fine = 0.15, Medium = 0.3, Coarse = 0.8, VeryCoarse = 1.5
                },
                new ToleranceModel()
                {
                    MinSize = 120, MaxSize = 400, Fine = 0.2, Medium = 0.5, Coarse = 1.2, VeryCoarse = 2.5
                },
                new ToleranceModel()
                {
                    MinSize = 400, MaxSize = 1000, Fine = 0.3, Medium = 0.8, Coarse = 2.0, VeryCoarse = 4.0
                },
                new ToleranceModel()
                {
                    MinSize = 1000, MaxSize = 2000, Fine = 0.5, Medium = 1.2, Coarse = 3.0, VeryCoarse = 6.0
                }
            };

            return tolerances;
        }
    }
}
