using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Lorvinor.EtsApps.AppFramework.UI
{
    /// <summary>
    /// Lays children out left to right in one row; when they are too wide, the widest shrink first.
    /// </summary>
    public class ToolbarPanel : Panel
    {
        protected override Size MeasureOverride(Size constraint)
        {
            double totalWidth = 0;
            double maxHeight = 0;

            foreach (UIElement child in Children)
            {
                child.Measure(constraint);
                totalWidth += child.DesiredSize.Width;
                if (child.DesiredSize.Height > maxHeight)
                {
                    maxHeight = child.DesiredSize.Height;
                }
            }

            // Width is capped at the available width, while height is the tallest child.
            return new Size(Math.Min(totalWidth, constraint.Width), maxHeight);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            int children = Children.Count;

            if (children == 0)
            {
                return arrangeSize; // that was easy!
            }

            // Children are measured again against the final size because the arrange size can
            // differ from the measure constraint.
            Size[] clampedSizes = new Size[children];
            double requiredWidth = 0;
            // Measure each child and remember its desired size
            for (int i = 0; i < children; i++)
            {
                Children[i].Measure(arrangeSize);
                clampedSizes[i] = Children[i].DesiredSize;
                requiredWidth += clampedSizes[i].Width;
            }

            // If we don't have enough room, clamp children
            if (requiredWidth > arrangeSize.Width)
            {
                double overWidth = requiredWidth - arrangeSize.Width;
                // used to sort children based on their desired size
                int[] childOrder = new int[children];
                double[] childWidths = new double[children];

                // initialize arrays
                for (int i = 0; i < children; i++)
                {
                    childOrder[i] = i;
                    childWidths[i] = clampedSizes[i].Width;
                }

                // sort childWidths, childOrder by width
                Array.Sort(childWidths, childOrder);

                // subtract off overWidth from each child, start with widest children
                // and work towards smallest children
                int j = children - 1;
                // The widest group is trimmed down to the next width each step. Example: widths
                // 10, 20, 50 with 35 too much: the 50 drops to 20 (30 taken), then both 20s drop
                // by 2.5 to 17.5, giving 10, 17.5, 17.5.
                for (; j > 0 && overWidth > 0; j--)
                {
                    // determine the width we need to subtract from each of the children
                    // to make equal progress
                    double subtract =
                        Math.Min(childWidths[j] - childWidths[j - 1], overWidth / (children - j));

                    for (int k = j; k < children; k++)
                    {
                        clampedSizes[childOrder[k]].Width -= subtract;
                    }

                    // update overWidth
                    overWidth -= (children - j) * subtract;

                    // skip children that have the same width as the next widest one
                    for (; j > 2 && childWidths[j - 1] == childWidths[j - 2]; j--) { }
                }

                // if overWidth is not used up yet, subtract the rest from all children
                if (overWidth > 0)
                {
                    // Whatever is still over is spread evenly across the group reached by the
                    // loop.
                    double subtract = overWidth / (children - j);
                    for (int k = 0; k < children; k++)
                    {
                        clampedSizes[k].Width -= subtract;
                    }
                }
            }

            // now we've determined the Width of each child, arrange them horizontally
            double x = 0;
            for (int i = 0; i < children; i++)
            {
                // Children keep their order in Children; only their widths were clamped in sorted
                // order.
                Rect childBounds = new Rect(x, 0, clampedSizes[i].Width, clampedSizes[i].Height);
                Children[i].Arrange(childBounds);
                x += clampedSizes[i].Width;
            }

            return arrangeSize;
        }               

    }
}
