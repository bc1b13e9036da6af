// Stand-in for DevExpress XtraCharts' chart model (DevExpress.XtraCharts: series and points, the XY diagram with its
// axes, legend, titles): not the real product. Plain serializable data that ChartControl and WebChartControl hold and
// ChartPainter draws; a web chart keeps it in view state.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace DevExpress.XtraCharts
{
    public enum ViewType
    {
        Bar,
        Point,
        Line,
        StepLine,
        Spline,
        Area
    }

    public enum DateTimeMeasurementUnit
    {
        Millisecond,
        Second,
        Minute,
        Hour,
        Day,
        Week,
        Month,
        Quarter,
        Year
    }

    public enum DateTimeFormat
    {
        ShortDate,
        LongDate,
        ShortTime,
        LongTime,
        General,
        MonthAndDay,
        MonthAndYear
    }

    public enum DateTimeScaleMode
    {
        Manual,
        AutomaticAverage,
        AutomaticIntegral
    }

    public enum AxisAlignment
    {
        Near,
        Zero,
        Far
    }

    public enum FillMode
    {
        Empty,
        Solid,
        Gradient,
        Hatch
    }

    /// <summary>A point: its argument (a DateTime, number or text) and its values (the first is drawn).</summary>
    [Serializable]
    public class SeriesPoint
    {
        public SeriesPoint(object argument, params double[] values)
        {
            Argument = argument;
            Values = values ?? new double[0];
        }

        public object Argument { get; set; }

        public double[] Values { get; set; }
    }

    [Serializable]
    public class SeriesPointCollection : Collection<SeriesPoint>
    {
    }

    [Serializable]
    public class SeriesViewBase
    {
        /// <summary>The series' colour; empty takes the palette's.</summary>
        public Color Color { get; set; }

        internal ViewType Type { get; set; }
    }

    [Serializable]
    public class Series
    {
        public Series()
            : this(null, ViewType.Bar)
        {
        }

        public Series(string name, ViewType viewType)
        {
            Name = name;
            Visible = true;
            Points = new SeriesPointCollection();
            View = new SeriesViewBase { Type = viewType };
        }

        public string Name { get; set; }

        public bool Visible { get; set; }

        public SeriesPointCollection Points { get; private set; }

        public SeriesViewBase View { get; private set; }

    }

    [Serializable]
    public class SeriesCollection : Collection<Series>
    {
        /// <summary>A series by its name; null when there is none.</summary>
        public Series this[string name]
        {
            get { return this.FirstOrDefault(s => s.Name == name); }
        }
    }

    [Serializable]
    public abstract class Diagram
    {
    }

    [Serializable]
    public class XYDiagram2D : Diagram
    {
        public XYDiagram2D()
        {
            DefaultPane = new XYDiagramDefaultPane();
        }

        public XYDiagramDefaultPane DefaultPane { get; private set; }
    }

    [Serializable]
    public class XYDiagram : XYDiagram2D
    {
        public XYDiagram()
        {
            AxisX = new AxisX();
            AxisY = new AxisY();
        }

        public AxisX AxisX { get; private set; }

        public AxisY AxisY { get; private set; }
    }

    [Serializable]
    public class XYDiagramDefaultPane
    {
        public XYDiagramDefaultPane()
        {
            FillStyle = new RectangleFillStyle();
        }

        public Color BackColor { get; set; }

        public Color BorderColor { get; set; }

        public RectangleFillStyle FillStyle { get; private set; }
    }

    [Serializable]
    public class RectangleFillStyle
    {
        public FillMode FillMode { get; set; }
    }

    [Serializable]
    public abstract class AxisBase
    {
        protected AxisBase()
        {
            Label = new AxisLabel();
            Title = new AxisTitle();
            Range = new AxisRange();
            DateTimeOptions = new DateTimeOptions();
            Tickmarks = new Tickmarks();
            DateTimeMeasureUnit = DateTimeMeasurementUnit.Day;
            DateTimeGridAlignment = DateTimeMeasurementUnit.Day;
            DateTimeScaleMode = DateTimeScaleMode.Manual;
            GridSpacing = 1;
            LogarithmicBase = 10;
        }

        public AxisLabel Label { get; private set; }

        public AxisTitle Title { get; private set; }

        public AxisRange Range { get; private set; }

        public DateTimeOptions DateTimeOptions { get; private set; }

        public Tickmarks Tickmarks { get; private set; }

        public DateTimeMeasurementUnit DateTimeMeasureUnit { get; set; }

        /// <summary>The unit of the grid lines of a date axis; GridSpacing of them make one step.</summary>
        public DateTimeMeasurementUnit DateTimeGridAlignment { get; set; }

        public DateTimeScaleMode DateTimeScaleMode { get; set; }

        public double GridSpacing { get; set; }

        public AxisAlignment Alignment { get; set; }

        public bool Logarithmic { get; set; }

        public double LogarithmicBase { get; set; }
    }

    [Serializable]
    public class AxisX : AxisBase
    {
    }

    [Serializable]
    public class AxisY : AxisBase
    {
    }

    [Serializable]
    public class AxisLabel
    {
        /// <summary>The labels' angle in degrees, counter-clockwise.</summary>
        public int Angle { get; set; }
    }

    [Serializable]
    public class AxisTitle
    {
        public string Text { get; set; }

        public bool Visible { get; set; }
    }

    /// <summary>The shown part of an axis: from the data unless set.</summary>
    [Serializable]
    public class AxisRange
    {
        public object MinValue { get; private set; }

        public object MaxValue { get; private set; }

        public void SetMinMaxValues(object minValue, object maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }
    }

    [Serializable]
    public class DateTimeOptions
    {
        public DateTimeOptions()
        {
            Format = DateTimeFormat.ShortDate;
        }

        public DateTimeFormat Format { get; set; }
    }

    [Serializable]
    public class Tickmarks
    {
        public bool MinorVisible { get; set; }

        public bool CrossAxis { get; set; }
    }

    [Serializable]
    public class RectangularBorder
    {
        public Color Color { get; set; }
    }

    [Serializable]
    public class Legend
    {
        public Legend()
        {
            Visible = true;
            Border = new RectangularBorder();
        }

        public bool Visible { get; set; }

        public Color BackColor { get; set; }

        public RectangularBorder Border { get; private set; }
    }

    [Serializable]
    public class ChartTitle
    {
        public string Text { get; set; }
    }

    [Serializable]
    public class ChartTitleCollection : Collection<ChartTitle>
    {
    }

    [Serializable]
    public class BorderOptions
    {
        public BorderOptions()
        {
            Visible = true;
        }

        public bool Visible { get; set; }
    }

    /// <summary>Everything a chart shows; both chart controls hold one.</summary>
    [Serializable]
    internal class ChartModel
    {
        public ChartModel()
        {
            Series = new SeriesCollection();
            Diagram = new XYDiagram();
            Legend = new Legend();
            Titles = new ChartTitleCollection();
            BorderOptions = new BorderOptions();
        }

        public SeriesCollection Series { get; private set; }

        public Diagram Diagram { get; private set; }

        public Legend Legend { get; private set; }

        public ChartTitleCollection Titles { get; private set; }

        public BorderOptions BorderOptions { get; private set; }

        public string AppearanceName { get; set; }

        public string PaletteName { get; set; }
    }
}
