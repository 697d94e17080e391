/*
 * Plain containers for map features after projection: building footprints with their measured
 * extents, and street polylines split into minor streets and major highway classes by OSMService.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Atria.Models
{
    public class OSMData
    {
        public List<BuildingData> Buildings { get; set; } = new List<BuildingData>();
        public List<StreetData> Streets { get; set; } = new List<StreetData>();
        public List<StreetData> Highways { get; set; } = new List<StreetData>();
    }

    public class BuildingData
    {
        /// <summary>
        /// Points are planar feet in UTM zone 15N as produced by OSMService, with Z set to 0.
        /// </summary>
        public List<Point3d> Footprint { get; set; }
        public double Height { get; set; }
        public int Levels { get; set; }
        public string Type { get; set; }
        public double Length { get; set; }
        public double Width { get; set; }
    }

    public class StreetData
    {
        public List<Point3d> Points { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
    }
}
