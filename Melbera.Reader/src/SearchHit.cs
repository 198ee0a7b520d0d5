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

/// <summary>A search hit in the whole document (page, start offset in the page, length, preview).</summary>
public sealed record SearchHit(int Page, int Start, int Length, string Preview,
    bool IsAddition = false, Guid? AdditionId = null);

/// <summary>A word taken from the text of a PDF page, with its bounds on the page.</summary>
public sealed record PdfWord(string Text, Rect Bounds);
