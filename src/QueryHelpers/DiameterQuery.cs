/*
 * Produces diameter choices from cached element data, filters that data by a chosen diameter, and
 * reads a diameter from a Revit element. LoadDiameters counts cached items for each positive
 * diameter in Revit internal units. Each choice is labelled with millimetres and with the
 * document's pipe-size format, and the list is ordered by value after a null "<unselected>" entry.
 * QueryFilter matches diameters within a small tolerance. GetElementDiameter tries built-in
 * diameter parameters, then round connectors, then a parameter named "Diameter", and returns -1
 * when none of them gives a value.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PipingManager.QueryHelpers
{
    public class DiameterItem
    {
        public string Name { get; set; } = string.Empty;
        public double? Value { get; set; }
    }
    class DiameterQuery
    {
        public static List<DiameterItem> LoadDiameters(Document doc, IEnumerable<ElementCacheItem> filteredInstances)
        {
            var diameters = new List<DiameterItem>
            {
                new DiameterItem { Name = "<unselected>", Value = null }
            };

            // This excludes 0 and the -1 that GetElementDiameter returns when it finds nothing;
            // grouping uses exact double equality.
            var diaGroup = filteredInstances
                .Where(x => x.Diameter > 0)
                .GroupBy(x => x.Diameter)
                .ToDictionary(g => g.Key, g => g.Count());

            Units units = doc.GetUnits();
            var diametersFromInstances = diaGroup
                .Select(kvp =>
                {
                    // Internal length is in feet, so 1/12 ft becomes 25.4, and the "0.##" format
                    // shows at most two decimals.
                    double valMm = UnitUtils.ConvertFromInternalUnits(kvp.Key, UnitTypeId.Millimeters);
                    string formattedName = UnitFormatUtils.Format(units, SpecTypeId.PipeSize, kvp.Key, false);
                    
                    // Value keeps the raw internal number, which QueryFilter later compares
                    // against.
                    return new DiameterItem
                    {
                        Name = $"{valMm:0.##} мм | {formattedName} ({kvp.Value})",
                        Value = kvp.Key
                    };
                })
                .OrderBy(d => d.Value)
                .ToList();


            diameters.AddRange(diametersFromInstances);
            return diameters;
        }

        public static IEnumerable<ElementCacheItem> QueryFilter(IEnumerable<ElementCacheItem> filtered, double targetValue)
        {
            // Only the target is rounded to six decimals; a cached value matches when it lies
            // within 1e-6 of that rounded target.
            double roundedDiameter = Math.Round(targetValue, 6);
            return filtered.Where(x => Math.Abs(x.Diameter - roundedDiameter) < 0.000001);
        }
        public static double GetElementDiameter(Element e)
        {
            // 1. Системні труби
            var p = e.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM) ?? 
                    e.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM) ?? 
                    e.get_Parameter(BuiltInParameter.RBS_CABLETRAY_DIAMETER_PARAM);

            // The ?? chain skips only missing parameters, so a pipe parameter that exists but has
            // no value goes straight to the connector step without trying the conduit or cable
            // tray parameters.
            if (p != null && p.HasValue) return p.AsDouble();

            // 2. Sizeable Families (через геометрію коннекторів)
            if (e is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
            {
                // Keeps the largest round connector; for example, radii 0.05 and 0.0833 give
                // 0.1666. Rectangular and oval connectors are ignored.
                double maxDia = -1;
                foreach(Connector conn in fi.MEPModel.ConnectorManager.Connectors)
                {
                    if (conn.Shape == ConnectorProfileType.Round)
                    {
                        double d = conn.Radius * 2;
                        if (d > maxDia) maxDia = d;
                    }
                }
                if (maxDia > 0) return maxDia;
            }

            // 3. Інші діаметри
            var diameterParam = e.LookupParameter("Diameter");
            // -1 marks "no diameter" and is filtered out by LoadDiameters.
            return (diameterParam != null && diameterParam.HasValue) ? diameterParam.AsDouble() : -1;
        }
    }
}
