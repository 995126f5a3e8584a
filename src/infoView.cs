using System.Threading;
using Android.Content;
using Android.Graphics;
using Android.Views;

namespace CyclopsLoggerAndroid
{
    /// <summary>
    /// The hidden extra dialog's view: a dot that moves one step per timer tick in the set direction
    /// (0 up, 1 right, 2 down, 3 left) between Start and Stop, wrapping at the edges.
    /// </summary>
    public class infoView : View
    {
        private const int StepSize = 10;
        private const int TickMilliseconds = 100;
        private const float DotRadius = 8f;

        private Paint _paintDot;
        private Timer _moveTimer;
        private volatile int _dir;
        private bool _placed;
        private float _dotX;
        private float _dotY;

        public infoView(Context context) :
            base(context)
        {
            _paintDot = new Paint();
            _paintDot.Color = Color.Orange;
            _paintDot.Flags = PaintFlags.AntiAlias;

            _dir = 1;
            _moveTimer = new Timer(moveTimerTick);
            // Both arguments are -1 (Timeout.Infinite), so the timer exists but stays idle until
            // Start.
            _moveTimer.Change(-1, -1);
        }

        public void SetDir(int dir)
        {
            _dir = dir;
        }

        public void Start()
        {
            _moveTimer.Change(TickMilliseconds, TickMilliseconds);
        }

        public void Stop()
        {
            _moveTimer.Change(-1, -1);
        }

        private void moveTimerTick(object o)
        {
            int width = Width;
            int height = Height;
            // Width and Height stay 0 until the first layout, so early ticks are skipped and the
            // dot is not centred on a zero-sized view.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            if (!_placed)
            {
                // This is integer division: a width of 721 gives 360.
                _dotX = width / 2;
                _dotY = height / 2;
                _placed = true;
            }

            // Any direction other than 0 to 3 leaves the dot where it is.
            switch (_dir)
            {
                case 0:
                    _dotY -= StepSize;
                    break;
                case 1:
                    _dotX += StepSize;
                    break;
                case 2:
                    _dotY += StepSize;
                    break;
                case 3:
                    _dotX -= StepSize;
                    break;
            }

            // wrap at the edges
            if (_dotX < 0) _dotX += width;
            // Adding or subtracting the size once is enough while a step is smaller than the view.
            // For example, with width 300, an x of 295 plus 10 gives 305, which wraps to 5.
            if (_dotX >= width) _dotX -= width;
            if (_dotY < 0) _dotY += height;
            if (_dotY >= height) _dotY -= height;

            // The tick runs on a thread-pool thread, not the UI thread, so it must post the redraw
            // instead of calling Invalidate.
            PostInvalidate();
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            if (_placed)
            {
                canvas.DrawCircle(_dotX, _dotY, DotRadius, _paintDot);
            }
        }
    }
}
