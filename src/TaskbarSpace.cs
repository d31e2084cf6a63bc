using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;

internal static class TaskbarSpace
{
    internal struct Span
    {
        public int Left;
        public int Right;

        public Span(int left, int right) { Left = left; Right = right; }

        public int Width
        {
            get { return Right - Left; }
        }
    }

    // The horizontal spans the taskbar's buttons occupy, read through UI Automation. Every Button in the taskbar's
    // element tree counts, as long as it is on screen and not empty. Its vertical centre must lie within the bar. It
    // must overlap the bar horizontally and be no wider than half the bar.
    //
    // Returns null when no such button is found or the tree cannot be read.
    public static List<Span> Occupied(IntPtr bar, int barLeft, int barTop, int barRight, int barBottom)
    {
        try
        {
            AutomationElement root = AutomationElement.FromHandle(bar);
            CacheRequest request = new CacheRequest();
            // With mode None the found elements carry only the cached properties added below, so
            // reading their live properties would throw.
            request.AutomationElementMode = AutomationElementMode.None;
            request.TreeScope = TreeScope.Element;
            request.Add(AutomationElement.BoundingRectangleProperty);
            request.Add(AutomationElement.IsOffscreenProperty);
            AutomationElementCollection buttons;
            // The cache request is active only around FindAll, which is enough for the returned
            // buttons to carry the cached rectangle and off-screen flag.
            using (request.Activate())
            {
                buttons = root.FindAll(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));
            }
            List<Span> result = new List<Span>();
            foreach (AutomationElement button in buttons)
            {
                Rect rect = button.Cached.BoundingRectangle;
                if (button.Cached.IsOffscreen) continue;
                if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0) continue;
                double centerY = rect.Top + rect.Height / 2;
                if (centerY < barTop || centerY > barBottom) continue;
                if (rect.Right <= barLeft || rect.Left >= barRight) continue;
                // Buttons wider than half the bar are skipped, so they never count as occupied
                // space.
                if (rect.Width > (barRight - barLeft) / 2.0) continue;
                // Rounding outward makes the span cover every pixel the button touches, e.g. 10.4
                // to 50.6 becomes 10 to 51.
                result.Add(new Span((int)Math.Floor(rect.Left), (int)Math.Ceiling(rect.Right)));
            }
            // An empty result is turned into null, so finding no buttons looks the same to a
            // caller as failing to read the tree.
            return result.Count == 0 ? null : result;
        }
        catch (Exception) { }
        return null;
    }

    // The free spans left once the taskbar's buttons are cut out of its span. Buttons closer than two pixels are
    // merged first. Each gap is trimmed in by margin where it borders a button; an edge that is the bar's own edge is
    // left as it is. Among the gaps at least enough pixels wide, the first is taken when left and the last otherwise.
    // If none is wide enough, the widest gap is taken. Every coordinate is a screen X.
    public static Span? Free(IEnumerable<Span> occupied, int barLeft, int barRight, bool left, int enough, int margin)
    {
        List<Span> clustered = new List<Span>();
        foreach (Span s in occupied.Where(s => s.Right > barLeft && s.Left < barRight).OrderBy(s => s.Left))
        {
            // Sorted by Left, a span starting within two pixels of the last cluster's Right joins
            // it, e.g. 10–50 and 52–90 become 10–90.
            if (clustered.Count > 0 && s.Left <= clustered[clustered.Count - 1].Right + 2)
            {
                Span g = clustered[clustered.Count - 1];
                clustered[clustered.Count - 1] = new Span(g.Left, Math.Max(g.Right, s.Right));
            }
            else
            {
                clustered.Add(s);
            }
        }
        int cursor = barLeft;
        List<Span> gaps = new List<Span>();
        foreach (Span s in clustered)
        {
            if (s.Left > cursor) gaps.Add(new Span(cursor, s.Left));
            // Max keeps the cursor from moving back, so gaps never overlap a cluster.
            cursor = Math.Max(cursor, s.Right);
        }
        if (barRight > cursor) gaps.Add(new Span(cursor, barRight));
        // A gap 100–300 with margin 8 becomes 108–292, and gaps that shrink to zero or less are
        // dropped.
        List<Span> limited = gaps.Select(g => new Span(g.Left == barLeft ? g.Left : g.Left + margin,
                                                       g.Right == barRight ? g.Right : g.Right - margin))
                                 .Where(g => g.Width > 0).ToList();
        if (limited.Count == 0) return null;
        List<Span> fits = limited.Where(g => g.Width >= enough).ToList();
        // On equal widths the earlier, leftmost gap wins because the ordering is stable.
        if (fits.Count == 0) return limited.OrderByDescending(g => g.Width).First();
        return left ? fits.First() : fits.Last();
    }
}
