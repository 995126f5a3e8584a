using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Locations;
using System.Threading;

namespace CyclopsLoggerAndroid
{
    /// <summary>
    /// Plots the Max, Min, Avg and Instant series from StaticData.ReadingsList. It supports pinch
    /// zoom, panning with fling, and either reading-index or elapsed-time X axes.
    /// </summary>
    public class GraphView : View
    {
        /// <summary>
        /// Pinch zoom that narrows or widens the visible X and Y ranges around their centre.
        /// </summary>
        private class ScaleListener : ScaleGestureDetector.SimpleOnScaleGestureListener
        {
            private GraphView gv;

            public ScaleListener(GraphView parent)
            {
                gv = parent;
            }

            public override bool OnScale(ScaleGestureDetector detector)
            {
                // Turning off auto-scale stops the next recalculation from overwriting the zoom.
                // It also enables one-finger panning in OnTouchEvent.
                gv._autoScale = false;

                // When the fingers spread, the visible range narrows equally on both sides. Pixel
                // change divided by scale gives data units.
                double dif = detector.CurrentSpanX - detector.PreviousSpanX;
                dif /= gv._graphScaleX;
                gv._graphMinX += dif;
                gv._graphMaxX -= dif;

                if (gv._graphMaxX > gv._dataMaxX)
                {
                    gv._graphMaxX = gv._dataMaxX;
                }
                if (gv._graphMinX < gv._dataMinX)
                {
                    gv._graphMinX = gv._dataMinX;
                }

                dif = detector.CurrentSpanY - detector.PreviousSpanY;
                dif /= gv._graphScaleY;
                gv._graphMinY += dif;
                gv._graphMaxY -= dif;

                // Y zoom-out is capped at the truncated data bounds widened by one.
                if (gv._graphMaxY > (int)gv._dataMaxY + 1)
                {
                    gv._graphMaxY = (int)gv._dataMaxY + 1;
                }
                if (gv._graphMinY < (int)gv._dataMinY - 1)
                {
                    gv._graphMinY = (int)gv._dataMinY - 1;
                }

                gv.CalculateScales();
                gv.Invalidate();
                return true;
            }
        }
        public enum SeriesTypes {Max, Min, Avg, Instant};

        //Graph configuration
        private Color[] _seriesColors = {Color.Red, Color.Blue, Color.Green, Color.White };
        private int _seriesCount = 4;

        private int _graphTopBorder = 5;
        private int _graphBottomBorder = 25;
        private int _graphLeftBorder = 46;
        private int _graphRightBorder = 5;

        private double _graphMarkerSize = 3;
        public double GraphMarkerSize
        {
            get
            {
                return _graphMarkerSize;
            }
            set
            {
                _graphMarkerSize = value;
                // Marker width is clamped to the range 1 to 10.
                if(_graphMarkerSize < 1)
                {
                    _graphMarkerSize = 1;
                }
                if (_graphMarkerSize > 10)
                {
                    _graphMarkerSize = 10;
                }
                _paintMarker.StrokeWidth = (float)_graphMarkerSize;
                DrawGraph();
            }
        }

        //Declare variables
        private Paint _paintLine;
        private Paint _paintGridLine;
        private Paint _paintChrome;
        private Paint _paintMarker;

        private double _graphMinY;
        private double _graphMaxY;
        private double _graphMinX;
        private double _graphMaxX;
        private double _dataMaxX;
        private double _dataMaxY;
        private double _dataMinX;
        private double _dataMinY;
        // ReSharper disable NotAccessedField.Local
        private double _graphWidth;
        private double _graphHeight;
        private double _graphScaleY;
        private double _graphScaleX;
        // ReSharper restore NotAccessedField.Local
        private double _touchLastX;
        private double _touchLastY;
        private bool _touchDown;
        private double _touchSpeed;
        private ScaleGestureDetector _scaleDetector;
        private bool _autoScale;
        private bool _timeMode;

        public bool TimeMode
        {
            get
            {
                return _timeMode;
            }
            set
            {
                _timeMode = value;
                // The X units change between index and time, so the old window is meaningless.
                _autoScale = true;                
                DrawGraph();
            }
        }

        private bool[] _axisVisible;

        List<PointF>[] _graphData;

        private int _layoutPadLeft;
        private int _layoutPadRight;
        private int _layoutPadTop;
        private int _layoutPadBottom;
        private int _layoutWidth;
        private int _layoutHeight;
        private int _dataLength;

        private RectF _clipGraph;

        private System.Threading.Timer _redrawTimer;
        private System.Collections.Specialized.NotifyCollectionChangedEventHandler _readingsChanged;

        public GraphView(Context context) :
            base(context)
        {
            Initialize();
        }

        public GraphView(Context context, IAttributeSet attrs) :
            base(context, attrs)
        {
            Initialize();
        }

        public GraphView(Context context, IAttributeSet attrs, int defStyle) :
            base(context, attrs, defStyle)
        {
            Initialize();
        }

        public void Refresh()
        {
            DrawGraph();
        }

        private void Initialize()
        {
            _autoScale = true;
            _timeMode = false;
            _touchDown = false;

            _suffixHour = Resources.GetString(CyclopsLoggerAndroid.Resource.String.Hour);
            _suffixMinute = Resources.GetString(CyclopsLoggerAndroid.Resource.String.Minute);
            _suffixSecond = Resources.GetString(CyclopsLoggerAndroid.Resource.String.Second);
            _suffixDay = Resources.GetString(CyclopsLoggerAndroid.Resource.String.Day);

            _scaleDetector = new ScaleGestureDetector(Context, new ScaleListener(this));

            _readingsChanged = delegate
            {
                // New readings discard any user zoom or pan.
                _autoScale = true;
                DrawGraph();
            };
            StaticData.ReadingsList.CollectionChanged += _readingsChanged;

            // Every per-series array is indexed by (int)SeriesTypes. _seriesColors must keep an
            // entry per enum value, in enum order.
            _seriesCount = Enum.GetNames(typeof(SeriesTypes)).Length;

            _clipGraph = new RectF();

            _paintLine = new Paint();
            _paintLine.StrokeWidth = 3.0f;
            _paintLine.Flags = PaintFlags.AntiAlias;

            _paintMarker = new Paint();
            _paintMarker.Color = Color.Orange;
            _paintMarker.StrokeWidth = 1f;

            _paintGridLine = new Paint();
            _paintGridLine.Color = Color.DarkGray;

            _paintChrome = new Paint();
            _paintChrome.Color = Color.White;
            _paintChrome.SetTypeface(Typeface.Default);
            _paintChrome.TextSize = 15;
            _paintChrome.Flags = PaintFlags.AntiAlias | PaintFlags.SubpixelText;
            _redrawTimer = new System.Threading.Timer(redrawTimerTick);
            _lineCoordList = new List<float>[_seriesCount];
            _graphData = new List<PointF>[_seriesCount];
            _axisVisible = new bool[_seriesCount];
            _lineCoords = new float[_seriesCount][];
            _pointCoords = new float[_seriesCount][];
            for (int i = 0; i < _seriesCount; i++)
            {
                _lineCoordList[i] = new List<float>(1000);
                _graphData[i] = new List<PointF>(1000);
                _axisVisible[i] = true;
            }
        }

        public void DrawGraph()
        {
            // One-shot 70 ms timer. Each call restarts it, so a burst of calls causes only one
            // recalculation.
            _redrawTimer.Change(70, -1);
        }

        private void redrawTimerTick(object o)
        {
            // A calculation is already running, so try again after another 70 ms rather than block
            // the timer thread.
            if (_calculatingScales == 1)
            {
                _redrawTimer.Change(70, -1);
                return;
            }
            //Lock ready to read all the data.
            while (Interlocked.Exchange(ref StaticData.LockObject, 1) == 1)
            {
                System.Threading.Thread.Sleep(1);
            }
            _dataLength = StaticData.ReadingsList.Count;
            CalculateScales();
            //Release lock on data
            Interlocked.Exchange(ref StaticData.LockObject, 0);
            // This runs on a timer thread, so the redraw must be posted to the UI thread.
            PostInvalidate();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _scaleDetector.Dispose();
            // Unsubscribe from the static list. Otherwise it keeps a reference to this view and
            // keeps scheduling redraws.
            StaticData.ReadingsList.CollectionChanged -= _readingsChanged;
            _redrawTimer.Dispose();
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);

            // Snap the first gridline to a multiple of the step. The cast truncates toward zero,
            // so negative minimums snap upward.
            float visibleMinY = _scaleSplitY * (int)(_graphMinY / _scaleSplitY);
            float visibleMinX = _scaleSplitX * (int)(_graphMinX / _scaleSplitX);

            float offsetHoriz = (float)((_graphMinX - Math.Round(visibleMinX, 0)) * _graphScaleX);
            float offsetVert = (float)((_graphMinY - Math.Round(visibleMinY, 1)) * _graphScaleY);

            // A fixed count of nine gridlines and labels per axis. Lines past the plot edges are
            // culled below.
            for (int i = 0; i < 9; i++)
            {
                float curScaleLine = (float)(i * (_scaleSplitY * _graphScaleY)) - offsetVert;

                //Draw Horix Axis
                if (curScaleLine > 0)
                {
                    curScaleLine = (_layoutHeight + _layoutPadTop - _graphBottomBorder) - curScaleLine;

                    float horizLeft = _graphLeftBorder - 2;
                    float horizRight = (_layoutWidth + _layoutPadLeft - _graphRightBorder) - 0;

                    if (curScaleLine > _graphTopBorder)
                    {
                        canvas.DrawLine(horizLeft, curScaleLine, horizRight, curScaleLine, _paintGridLine);
                    }

                    string yLabel = ((i * _scaleSplitY) + visibleMinY).ToString("f1");
                    canvas.DrawText(yLabel, horizLeft - _paintChrome.MeasureText(yLabel), curScaleLine, _paintChrome);
                }

                //Draw Vert Axis
                float curScaleLineX = (float)(i * (_scaleSplitX) * _graphScaleX) - offsetHoriz;

                if (curScaleLineX > 0)
                {
                    curScaleLineX = curScaleLineX + _graphLeftBorder + _layoutPadLeft;

                    float vertBottom = ((_layoutHeight + _layoutPadTop) - _graphBottomBorder);
                    float vertTop = _graphTopBorder + _layoutPadTop;
                    if (curScaleLineX < ((_layoutWidth + _layoutPadLeft) - _graphRightBorder))
                    {
                        canvas.DrawLine(curScaleLineX, vertBottom, curScaleLineX, vertTop, _paintGridLine);
                    }

                    string xLabel;
                    if (_timeMode)
                    {
                        // Undo the time-mode x units: tenths of a millisecond divided by 10000
                        // gives seconds before the newest reading. For example, x = -1,200,000
                        // gives d = 120, shown as 2.0 minutes.
                        double d = -((i * _scaleSplitX) + visibleMinX) / 10000.0; 
                        if (d > 60)
                        {
                            d /= 60.0;
                            if (d > 60)
                            {
                                d /= 60.0;
                                if (d > 24)
                                {
                                    xLabel = (d/24).ToString("f2") + _suffixDay;
                                }
                                else
                                {
                                    xLabel = d.ToString("f1") + _suffixHour;
                                } 
                            }
                            else
                            {
                                xLabel = d.ToString("f1") + _suffixMinute;
                            }
                        }
                        else
                        {
                            xLabel = d.ToString("f1") + _suffixSecond;
                        }
                    }
                    else
                    {
                        xLabel = ((i * _scaleSplitX) + visibleMinX).ToString("f0");
                    }
                    canvas.DrawText(xLabel, curScaleLineX, vertBottom + _paintChrome.TextSize, _paintChrome);
                }
            }

            canvas.Save();
            canvas.ClipRect(_clipGraph);
            

            for (int i = 0; i < _seriesCount; i++)
            {
                // Need at least one four-float segment. Hidden series are skipped before their
                // arrays are read.
                if (_axisVisible[i] && (_lineCoords != null) && (_lineCoords[i].Length >= 4))
                {
                    _paintLine.Color = _seriesColors[i];
                    canvas.DrawLines(_lineCoords[i], _paintLine);
                    canvas.DrawPoints(_pointCoords[i], _paintMarker);
                }
            }

            canvas.Restore();

            //Do the ballistics thing to the scaling
            if (!_touchDown && Math.Abs(_touchSpeed) > 0.5)
            {
                _touchSpeed *= 0.8;
                // Keep the visible width fixed so hitting a data edge stops the pan without
                // zooming.
                double scaleX = _graphMaxX - _graphMinX;
                _graphMaxX -= _touchSpeed;
                _graphMinX -= _touchSpeed;
                //Constrain at max scale
                if (_graphMaxX > _dataMaxX)
                {
                    _graphMaxX = _dataMaxX;
                    _graphMinX = _graphMaxX - scaleX;
                }
                //Constrain at min scale
                if (_graphMinX < _dataMinX)
                {
                    _graphMinX = _dataMinX;
                    _graphMaxX = _graphMinX + scaleX;
                }
                CalculateScales();
                Invalidate();
            }
        }
        private float _scaleSplitX;
        private float _scaleSplitY;
        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);

            _layoutPadLeft = PaddingLeft;
            _layoutPadRight = PaddingRight;
            _layoutPadBottom = PaddingBottom;
            _layoutPadTop = PaddingTop;

            _layoutWidth = w - (_layoutPadLeft + _layoutPadRight);
            _layoutHeight = h - (_layoutPadBottom + _layoutPadTop);

            // Label text scales to 4% of the content width.
            _paintChrome.TextSize = _layoutWidth * 0.04f;

            // The bottom border grows to fit the X labels.
            if (_graphBottomBorder < _paintChrome.TextSize)
            {
                _graphBottomBorder = (int)_paintChrome.TextSize + 1;
            }

            // The left border is sized to fit a Y label as wide as "2000.0". Wider labels overlap
            // the plot.
            _graphLeftBorder = (int)(_paintChrome.MeasureText("2000.0")) + 1;

            _graphHeight = _layoutHeight - (_graphTopBorder+_graphBottomBorder);
            _graphWidth = _layoutWidth - (_graphRightBorder + _graphLeftBorder);

            // Clip rectangle for the plot area. Series lines are drawn inside it; gridlines and
            // labels are not.
            _clipGraph.Set(_layoutPadLeft + _graphLeftBorder, _layoutPadTop + _graphTopBorder, _layoutPadLeft + _layoutWidth - _graphRightBorder, _layoutPadTop + _layoutHeight - _graphBottomBorder);

            //Lock ready to read all the data.
            while (Interlocked.Exchange(ref StaticData.LockObject, 1) == 1)
            {
                System.Threading.Thread.Sleep(1);
            }
            _dataLength = StaticData.ReadingsList.Count;
            CalculateScales();
            //Release lock on data
            Interlocked.Exchange(ref StaticData.LockObject, 0);
        }

        public bool GetSeriesVisability(SeriesTypes dataSeries)
        {
            return _axisVisible[(int)dataSeries];
        }

        public void SetSeriesVisability(SeriesTypes dataSeries, bool visible)
        {
            _axisVisible[(int)dataSeries] = visible;
            DrawGraph();
        }

        int _calculatingScales = 0;
        private void CalculateScales()
        {
            //Stops threaded calls.
            if(StaticData.ReadingsList == null)
            {
                return;
            }
            // Re-entry guard: this runs from the UI thread and from the timer thread. A second
            // caller returns at once and leaves the current results untouched.
            if (Interlocked.Exchange(ref _calculatingScales, 1) == 1)
            {
                return;
            }
            DateTime firstTime;
            // The newest reading is the time origin for time mode. With one reading or none, the
            // current clock is used instead, so a lone reading plots at a negative x.
            if (_dataLength > 1)
            {
                firstTime = StaticData.ReadingsList[_dataLength - 1].ReadingTime;
            }
            else
            {
                firstTime = DateTime.Now;
            }
            if (_autoScale)
            {
                _graphMinX = double.MaxValue;
                _graphMinY = double.MaxValue;
                _graphMaxX = double.MinValue;
                _graphMaxY = double.MinValue;
                int reads = _dataLength;

                if (!_timeMode)
                {
                    _graphMinX = 1;
                    _graphMaxX = reads;
                }


                for (int j = 0; j < _seriesCount; j++)
                {
                    if (_axisVisible[j])
                    {
                        for (int i = 0; i < reads; i++)
                        {
                            double val = 0;
                            switch ((SeriesTypes)j)
                            {
                                case SeriesTypes.Instant:
                                    val = StaticData.ReadingsList[i].ReadingTemperature;
                                    break;
                                case SeriesTypes.Avg:
                                    val = StaticData.ReadingsList[i].AverageTemperature;
                                    break;
                                case SeriesTypes.Max:
                                    val = StaticData.ReadingsList[i].MaxTemperature;
                                    break;
                                case SeriesTypes.Min:
                                    val = StaticData.ReadingsList[i].MinTemperature;
                                    break;
                            }

                            if (_timeMode)
                            {
                                // Time-mode x is in tenths of a millisecond relative to the newest
                                // reading, so older readings get negative x and the newest sits at
                                // zero.
                                double time = StaticData.ReadingsList[i].ReadingTime.Subtract(firstTime).TotalMilliseconds * 10;
                                
                                if (time < _graphMinX)
                                {
                                    _graphMinX = time;
                                }
                                

                                if (time > _graphMaxX)
                                {
                                    _graphMaxX = time;
                                }
                            }

                            //Check for overall min/max values
                            if (val < _graphMinY)
                            {
                                _graphMinY = val;
                            }
                            if (val > _graphMaxY)
                            {
                                _graphMaxY = val;
                            }
                        }
                        
                        //Calculated min values fail with 1 reading only.
                        if (_graphMinX == 1)
                        {
                            _graphMinX = 0;
                        }
                        // With no readings, use a fixed placeholder window so the scales stay
                        // finite.
                        if (reads == 0)
                        {
                            _graphMaxX = 10;
                            _graphMinX = 1;
                            _graphMinY = 500;
                            _graphMaxY = 600;
                        }
                    }
                }
                //Ready for creating graph scale
                double delta = (_graphMaxY - _graphMinY) / 4;
                _dataMaxX = _graphMaxX;
                _dataMinX = _graphMinX;
                _dataMaxY = _graphMaxY + delta;
                _dataMinY = _graphMinY - delta;
                _graphMinX = Math.Truncate(_graphMinX);
                _graphMaxX = Math.Truncate(_graphMaxX + 0.5);

                _graphMinY = (int)_graphMinY;

                _graphMaxY = (int)(_graphMaxY + 0.5);

                // With a span over 50, the Y minimum is snapped to a multiple of 10, truncating
                // toward zero.
                if (_graphMaxY - _graphMinY > 50)
                {
                    _graphMinY = 10 * (int)(_graphMinY / 10);
                }

                //a single value or time gives no range to scale
                if (_graphMaxY == _graphMinY)
                {
                    _graphMaxY = _graphMinY + 1;
                }
                if (_graphMaxX == _graphMinX)
                {
                    _graphMaxX = _graphMinX + 1;
                }

            }


            // Pixels per data unit. Every data-to-screen conversion in the class relies on these.
            _graphScaleY = _graphHeight / (_graphMaxY - _graphMinY);
            _graphScaleX = _graphWidth / (_graphMaxX - _graphMinX);


            // In index mode reading i plots at x = i + 1. Starting two below the visible minimum
            // keeps one extra point to the left, so the line reaches the left edge. Time-mode x is
            // negative, so this clamps to 0.
            int firstData = (int)(_graphMinX - 2);
            if (firstData < 0)
            {
                firstData = 0;
            }
            float offsetX = _graphLeftBorder + _layoutPadLeft;
            float offsetY = (_layoutHeight + _layoutPadTop) - _graphBottomBorder;


            int dataSize = _dataLength;
            List<float> pointList = new List<float>(dataSize);
            //Ready to plot out lines !!!!!
            for (int j = 0; j < _seriesCount; j++)
            {
                if (_axisVisible[j])
                {
                    //Do the graph finally.
                    _lineCoordList[j].Clear();
                    // In index mode the points are evenly spaced. Once the first two drawn points
                    // show how many indexes fit inside the 2 px gap, later iterations jump by that
                    // many. Time mode never jumps because its spacing is uneven.
                    int skipCount = -1;
                    int firstDrawnIndex = -1;
                    float lastX = -1;
                    float lastY = -1;
                    float pointX = 0, pointY = 0;
                    float edgeX = float.MinValue;
                    float edgeY = 0;
                    bool start = false;
                    pointList.Clear();

                    for (int i = firstData; i < dataSize; i++)
                    {
                        if (!_timeMode)
                        {
                            pointX = i + 1;
                        }
                        else
                        {
                            pointX = (float)(StaticData.ReadingsList[i].ReadingTime.Subtract(firstTime).TotalMilliseconds * 10);
                        }
                        pointY = 0;
                        switch ((SeriesTypes)j)
                        {
                            case SeriesTypes.Instant:
                                pointY = (float)StaticData.ReadingsList[i].ReadingTemperature;
                                break;
                            case SeriesTypes.Avg:
                                pointY = (float)StaticData.ReadingsList[i].AverageTemperature;
                                break;
                            case SeriesTypes.Max:
                                pointY = (float)StaticData.ReadingsList[i].MaxTemperature;
                                break;
                            case SeriesTypes.Min:
                                pointY = (float)StaticData.ReadingsList[i].MinTemperature;
                                break;
                        }



                        //Offset y readings and scale to graph
                        pointY = (float)((pointY - _graphMinY) * _graphScaleY);
                        //Offset x readings and scale to graph
                        //Do a check to see if its at the same pixel
                        pointX = (float)((pointX - _graphMinX) * _graphScaleX);
                        pointX += offsetX;
                        // Canvas y grows downward, so flip against the bottom of the plot area.
                        pointY = (offsetY - pointY);
                        if (start)
                        {
                            // Only add a segment once the point is more than 2 px right of the
                            // last drawn one. This thins dense data to about one segment per 2 px.
                            if (pointX - lastX > 2)
                            {
                                // DrawLines takes separate segments of four floats (x1, y1, x2,
                                // y2), so each segment repeats its start point.
                                _lineCoordList[j].Add(lastX);
                                _lineCoordList[j].Add(lastY);
                                _lineCoordList[j].Add(pointX);
                                _lineCoordList[j].Add(pointY);
                                pointList.Add(pointX);
                                pointList.Add(pointY);
                                lastX = pointX;
                                lastY = pointY;
                                if (skipCount == -1)
                                {
                                    if (firstDrawnIndex == -1)
                                    {
                                        firstDrawnIndex = i;
                                    }
                                    else
                                    {
                                        skipCount = i - firstDrawnIndex - 1;
                                    }
                                }
                                else
                                {
                                    if (!_timeMode)
                                        i = i + skipCount;
                                }
                            }

                            // Until the first segment exists, keep anchoring to the first point
                            // seen, so that segment starts there rather than at the last skipped
                            // point.
                            if (_lineCoordList[j].Count == 0)
                            {
                                //this is the left edge
                                if (edgeX == float.MinValue)
                                {
                                    edgeX = pointX;
                                    edgeY = pointY;
                                }
                                lastX = edgeX;
                                lastY = edgeY;
                            }

                            if (pointX > _layoutWidth)
                            {
                                break;
                            }

                        }
                        else
                        {
                            if (pointX > -1)
                            {
                                start = true;
                                // Step back three readings so the line enters from just left of
                                // the plot. Clamping at -1 lets the loop increment land on index
                                // 0.
                                i = i - 3;
                                if (i < -1)
                                {
                                    i = -1;
                                }
                                lastX = pointX;
                                lastY = pointY;
                            }


                        }
                    }
                    _lineCoords[j] = _lineCoordList[j].ToArray();
                    //try and get the line points
                    _pointCoords[j] = pointList.ToArray();
                }
            }
            //Calculate scaleSplit port
            double scaleSplit = _graphMaxY - _graphMinY;
            scaleSplit /= 6.0;
            double incre = 1;

            // Round the Y step to the nearest power of ten, then to a multiple of it. A range of
            // 12 gives a raw step of 2 and a final step of 2. A range of 30 gives a raw step of 5
            // and a final step of 10.
            incre = Math.Pow(10.0, Math.Round(Math.Log10(scaleSplit), 0));
            scaleSplit = incre * (int)((scaleSplit / incre) + 0.5);
            // Guard so the grid loop in OnDraw always advances.
            if (scaleSplit == 0)
            {
                scaleSplit = incre;
            }

            _scaleSplitY = (float)scaleSplit;



            //Calculate scaleSplit land
            scaleSplit = _graphMaxX - _graphMinX;
            if (_timeMode)
            {
                scaleSplit /= 5.0;
            }
            else
            {
                scaleSplit /= 6.0;
            }
            incre = 1;
            // The X step snaps to a multiple of 1, 2 or 5 depending on its size. A range of 100
            // gives a raw step of 16.7, which becomes 16.
            if (scaleSplit < 5)
            {
                incre = 1;
            }
            else if (scaleSplit < 50)
            {
                incre = 2;
            }
            else
            {
                incre = 5;
            }
            scaleSplit = incre * (int)((scaleSplit / incre) + 0.5);
            if (scaleSplit == 0)
            {
                scaleSplit = 1;
            }
            _scaleSplitX = (float)scaleSplit;

            Interlocked.Exchange(ref _calculatingScales, 0);
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            _scaleDetector.OnTouchEvent(e);
            var action = e.Action & e.ActionMasked;
            switch (action)
            {
                case MotionEventActions.Down:
                    _touchDown = true;
                    _touchLastX = e.GetX();
                    _touchLastY = e.GetY();
                    break;
                case MotionEventActions.Up:
                    _touchDown = false;
                    Invalidate();
                    break;
                case MotionEventActions.Move:
                    // Panning only works once a pinch has turned off auto-scale, and never while
                    // the pinch is still in progress.
                    if (_touchDown && !_scaleDetector.IsInProgress && !_autoScale)
                    {
                        double stretch = 0;
                        double maxY = _dataMaxY + stretch;
                        double minY = _dataMinY - stretch;

                        double difX = e.GetX() - _touchLastX;
                        double difY = e.GetY() - _touchLastY;

                        double scaleX = _graphMaxX - _graphMinX;
                        double scaleY = _graphMaxY - _graphMinY;

                        difX /= _graphScaleX;
                        difY /= _graphScaleY;

                        _graphMaxX -= difX;
                        _graphMinX -= difX;

                        // Adding moves the window opposite to X because screen y is inverted.
                        _graphMaxY += difY;
                        _graphMinY += difY;

                        // The last move delta in data units becomes the fling speed used in
                        // OnDraw.
                        _touchSpeed = difX;

                        //Constrain at max scale
                        if (_graphMaxX > _dataMaxX)
                        {
                            _graphMaxX = _dataMaxX;
                            _graphMinX = _graphMaxX - scaleX;
                        }
                        //Constrain at min scale
                        else if (_graphMinX < _dataMinX)
                        {
                            _graphMinX = _dataMinX;
                            _graphMaxX = _graphMinX + scaleX;
                        }

                        if (_graphMaxY > maxY)
                        {
                            _graphMaxY = maxY;
                            _graphMinY = _graphMaxY - scaleY;
                        }
                        //Constrain at min scale
                        else if (_graphMinY < minY)
                        {
                            _graphMinY = minY;
                            _graphMaxY = _graphMinY + scaleY;
                        }

                        _touchLastX = e.GetX();
                        _touchLastY = e.GetY();
                        // If a calculation is running, this move is applied to the bounds but not
                        // redrawn until the next event.
                        if (_calculatingScales == 0)
                        {
                            //Lock ready to read all the data.
                            while (Interlocked.Exchange(ref StaticData.LockObject, 1) == 1)
                            {
                                System.Threading.Thread.Sleep(1);
                            }
                            _dataLength = StaticData.ReadingsList.Count;
                            CalculateScales();
                            //Release lock on data
                            Interlocked.Exchange(ref StaticData.LockObject, 0);
                            Invalidate();
                        }
                    }
                    break;
            }
            return true;
        }

        private List<float>[] _lineCoordList;
        private float[][] _lineCoords;
        private float[][] _pointCoords;

        private string _suffixHour;
        private string _suffixMinute;
        private string _suffixSecond;
        private string _suffixDay;
    }
}
