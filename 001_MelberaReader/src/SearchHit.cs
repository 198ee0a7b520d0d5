global using global::System;
global using global::System.Collections.Generic;
global using global::System.IO;
global using global::System.Linq;
global using global::System.Threading;
global using global::System.Threading.Tasks;
global using global::System.Windows;
global using global::System.Windows.Controls;
global using global::System.Windows.Input;
global using global::System.Windows.Media;
global using global::System.Windows.Threading;

namespace Melbera.Reader;

/// <summary>Hit de recherche dans le document complet (page, offset depart dans la page, longueur, apercu).</summary>
public sealed record SearchHit(int Page, int Start, int Length, string Preview,
    bool IsAddition = false, Guid? AdditionId = null);

/// <summary>Mot extrait du texte d'une page PDF avec ses coordonnées dans l'espace du PDF (PdfSharp).</summary>
public sealed record PdfWord(string Text, Rect Bounds);
