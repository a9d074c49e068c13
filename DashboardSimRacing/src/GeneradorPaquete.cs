/*
 * Serializable data classes for a saved project. A project holds a width and height pair plus a
 * list of elements. Each element holds a position X, Y, an integer Z, a XAML string, and an
 * integer action type with a command string.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace DashboardSimRacing
{
    [Serializable]
    public class ProyectoFENSAVEX
    {
        public double ResW { get; set; }
        public double ResH { get; set; }
        public List<ElementoFENSAVEX> Elementos { get; set; } = new List<ElementoFENSAVEX>();
    }

    [Serializable]
    public class ElementoFENSAVEX
    {
        public double X { get; set; }
        public double Y { get; set; }
        public int Z { get; set; } 
        public string Xaml { get; set; }
        public int AccionTipo { get; set; } 
        public string AccionComando { get; set; }
    }
}
