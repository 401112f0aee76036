using System;

namespace EvleDor.Core.Ai.Wizard
{
    // Paleta de las barras de titulo: crema con texto oscuro para el asistente.
    public static class CaptionColors
    {
        public const byte CaptionR = 0xF8;
        public const byte CaptionG = 0xEE;
        public const byte CaptionB = 0xE4;
        public const byte TextR = 0x3D;
        public const byte TextG = 0x34;
        public const byte TextB = 0x2D;

        // Gris oscuro con texto claro para el panel.
        public const byte PanelR = 0x4E;
        public const byte PanelG = 0x4E;
        public const byte PanelB = 0x50;
        public const byte PanelTextR = 0xF4;
        public const byte PanelTextG = 0xF6;
        public const byte PanelTextB = 0xFA;

        public const string PanelPage = "panel/index.html";

        // COLORREF lleva el rojo en el byte bajo y el azul en el alto.
        public static int ToColorRef(byte r, byte g, byte b)
        {
            // For example, r=0xF8, g=0xEE, b=0xE4 gives 0x00E4EEF8.
            return r | (g << 8) | (b << 16);
        }

        // La pagina del panel lleva la corona oscura; el resto, la del asistente.
        public static WindowChrome ForPage(string page)
        {
            // The match ignores case, and a null page gets the wizard chrome.
            return string.Equals(page, PanelPage, StringComparison.OrdinalIgnoreCase)
                 ? Panel
                 : Wizard;
        }

        /// <summary>
        /// These are static readonly fields, so the chrome objects are shared by every caller.
        /// </summary>
        public static readonly WindowChrome Wizard = new WindowChrome(
            CaptionR, CaptionG, CaptionB, TextR, TextG, TextB, false);

        public static readonly WindowChrome Panel = new WindowChrome(
            PanelR, PanelG, PanelB, PanelTextR, PanelTextG, PanelTextB, true);
    }

    // Colores de una corona: el del fondo y el de su texto.
    public sealed class WindowChrome
    {
        public WindowChrome(byte r, byte g, byte b, byte textR, byte textG, byte textB, bool dark)
        {
            R = r;
            G = g;
            B = b;
            TextR = textR;
            TextG = textG;
            TextB = textB;
            Dark = dark;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte TextR { get; }
        public byte TextG { get; }
        public byte TextB { get; }

        // Se indica explicitamente, no se calcula a partir del color.
        public bool Dark { get; }

        public int GroundColorRef
        {
            get { return CaptionColors.ToColorRef(R, G, B); }
        }

        public int TextColorRef
        {
            get { return CaptionColors.ToColorRef(TextR, TextG, TextB); }
        }
    }
}
