/*
 * Draws a vertical thermometer gauge as a custom Android view: a round bulb at the bottom, a tube
 * rising from it with a rounded top cap, a colored fill whose height tracks a value within a
 * range, and a labeled tick scale beside the tube. OnSizeChanged turns the view's height into
 * center points, radii, stroke widths and offsets. OnDraw's helpers read those cached fields
 * together with the range and value, so a size change must come before drawing. Callers set the
 * range and value, and only SetValue requests a redraw.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;
using Android.Support.V4.Content;
using Android.Animation;
using Android.Views.Animations;

namespace CalraTro
{
    public class Thermometer : View
    {
        /// <summary>
        /// Number of equal cells the height is split into for geometry; being static, it is shared
        /// by every instance.
        /// </summary>
        static int mNoOfCells = 3;
        private Paint mInnerCirclePaint;
        private Paint mOuterCirclePaint;
        private Paint mFirstOuterCirclePaint;
        private Paint mFirstOuterArcPaint;
        private Paint mOuterLinePaint;
        private Paint mFirstOuterLinePaint;  
        /// <summary>
        /// Radii of the bulb's three stacked circles, all derived from the cell height in
        /// OnSizeChanged; the first outer radius also sets the tube width.
        /// </summary>
        private int mOuterRadius;
        private int mInnerRadius;
        private int mFirstOuterRadius;
        private Paint mTickPaint;       
        private float mStartCenterY;
        private float mEndCenterY;
        private float mStageCenterX;
        /// <summary>
        /// Small corrections that fit the tube's top arc to the tube, computed in OnSizeChanged.
        /// </summary>
        private float xOffset, yOffset;
        private Paint mTextPaint;
        /// <summary>
        /// With these defaults the fill reaches halfway up the scale.
        /// </summary>
        private float mMax = 100;
        private float mMin = 0;
        private float mValue = 50;

        /// <summary>
        /// Chains to the attribute constructor with null attributes so the paints are built in one
        /// place.
        /// </summary>
        public Thermometer(Context context) : this(context, null)
        {
        }

		public Thermometer(Context context, IAttributeSet attrs) : base(context, attrs)
		{
            Init();
		}

        /// <summary>
        /// Stores the range without calling Invalidate, so the new scale and fill appear only on
        /// the next redraw, such as after SetValue.
        /// </summary>
        public void SetRange(float min, float max)
        {
            mMin = min;
            mMax = max;
        }

        public void SetValue(float value)
        {
            mValue = value;
            Invalidate();
        }

        /// <summary>
        /// Builds every paint once, with colors read from app resources through ContextCompat;
        /// widths that depend on size are set or overwritten later in OnSizeChanged.
        /// </summary>
        private void Init()
        {
            var innerColor = new Color(ContextCompat.GetColor(Context, Resource.Color.thermo_Background));
            var textColor = new Color(ContextCompat.GetColor(Context, Resource.Color.ThermoText));
            var outerColor = new Color(ContextCompat.GetColor(Context, Resource.Color.outercolor));

            mInnerCirclePaint = new Paint(PaintFlags.AntiAlias);
            mInnerCirclePaint.Color = innerColor;
            mInnerCirclePaint.SetStyle(Paint.Style.Fill);
            mInnerCirclePaint.StrokeWidth = (17);

            mOuterCirclePaint = new Paint(PaintFlags.AntiAlias);
            mOuterCirclePaint.Color = outerColor;
            mOuterCirclePaint.SetStyle(Paint.Style.Fill);
            mOuterCirclePaint.StrokeWidth = (32);

            mFirstOuterCirclePaint = new Paint(PaintFlags.AntiAlias);
            mFirstOuterCirclePaint.Color = innerColor;
            mFirstOuterCirclePaint.SetStyle(Paint.Style.Fill);
            mFirstOuterCirclePaint.StrokeWidth = (60);

            mFirstOuterArcPaint = new Paint(PaintFlags.AntiAlias);
            mFirstOuterArcPaint.Color = innerColor;
            mFirstOuterArcPaint.SetStyle(Paint.Style.FillAndStroke);
            mFirstOuterArcPaint.StrokeWidth = (30);

            mOuterLinePaint = new Paint(PaintFlags.AntiAlias);
            mOuterLinePaint.Color = outerColor;
            mOuterLinePaint.SetStyle(Paint.Style.Fill);

            mTextPaint = new Paint(PaintFlags.AntiAlias);
            mTextPaint.Color = textColor;
            mTextPaint.SetStyle(Paint.Style.Fill);
            mTextPaint.TextSize = 32;

            mFirstOuterLinePaint = new Paint(PaintFlags.AntiAlias);
            mFirstOuterLinePaint.Color = innerColor;
            mFirstOuterLinePaint.SetStyle(Paint.Style.Fill);

            mTickPaint = new Paint(PaintFlags.AntiAlias);
            mTickPaint.Color = innerColor;
            mTickPaint.SetStyle(Paint.Style.Fill);
            mTickPaint.StrokeWidth = 2;
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
            mStageCenterX = Width / 2;
            // Height / mNoOfCells is integer division, so a 700-pixel height gives a cell of 233,
            // not 233.33.
            var cellHeight = (float)(Height / mNoOfCells);
            mStartCenterY = cellHeight / 4;
            var endVal = (mNoOfCells) * (cellHeight);
            mEndCenterY = endVal - (cellHeight / 2);
            // For a 600-pixel height: cell 200, mStartCenterY 50, bulb center mEndCenterY 500,
            // outer radius 50, inner 32, first outer 67.
            mOuterRadius = (int)(0.25 * cellHeight);
            mInnerRadius = (int)(0.656 * mOuterRadius);
            mFirstOuterRadius = (int)((1.344) * mOuterRadius);
            // Integer division again: with a first outer radius of 67 the tube is 67 wide, the
            // fill 33 and the arc stroke 16.
            mFirstOuterLinePaint.StrokeWidth = mFirstOuterRadius;
            mOuterLinePaint.StrokeWidth = mFirstOuterRadius / 2;
            mTextPaint.StrokeWidth = mFirstOuterRadius / 2;
            mFirstOuterArcPaint.StrokeWidth = mFirstOuterRadius / 4;
            // Half the arc stroke, 8.375 for radius 67; shrinking the arc's oval by it on each
            // side puts the stroke's outer edge at half the tube width.
            xOffset = (mFirstOuterRadius / 4f);
            xOffset = xOffset / 2;
            // mStartCenterY cancels out, leaving (0.875 * outer - inner) / 2, which is 5.875 for
            // radii 50 and 32.
            yOffset = (mStartCenterY + ((0.875f) * mOuterRadius)) - ((mStartCenterY) + (mInnerRadius));
            yOffset = yOffset / 2;
        }

     
		/// <summary>
		/// Each layer covers the ones before it: bulb background, colored ring, tube background,
		/// fill line, top cap, then the inner circle over the fill's bottom end, and the scale
		/// last. Reordering changes what stays visible.
		/// </summary>
		protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            DrawFirstOuterCircle(canvas);
            DrawOuterCircle(canvas);
            DrawFirstOuterLine(canvas);
            DrawInnerLine(canvas);
            DrawFirstOuterCornerArc(canvas);
            DrawInnerCircle(canvas);
            DrawScale(canvas);
        }

        private void DrawScale(Canvas canvas)
        {
            // Uses the same bottom and top ends as the fill line, so a tick lines up with the fill
            // level for the same value.
            var lineStart = mEndCenterY + (0.875f * mInnerRadius);
            var lineEnd = (mStartCenterY + mInnerRadius);
            var stageWidthStart = mStageCenterX + (0.75f * mFirstOuterRadius);
            var stageWidthEnd = mStageCenterX + mFirstOuterRadius + (0.25f * mFirstOuterRadius);
            var range = mMax - mMin;

            var majorValue = 30;
            var minorValue = 30;
            // Lowers each label's baseline by 0.4 of the text size so the digits sit roughly
            // centered on their tick.
            var textOffset = (mTextPaint.TextSize * (.4f));
            var subLoopsEndCounter = 3;
            var subLoopsLineParts = subLoopsEndCounter - 1;
            // Seven passes: i = 0, 3 and 6 draw labeled major ticks at 30, 60 and 90, and the
            // other passes draw short minor ticks at 40, 50, 70 and 80. Labels are fixed numbers
            // placed by the current range.
            var totalSubLoops = subLoopsEndCounter + (subLoopsLineParts * 2);
            for (var i = 0; i < totalSubLoops; i++)
            {
                if (i % 3 == 0)
                {
                    // Measured from mMin, as the fill line is.
                    var distance = majorValue - mMin;
                    var ratio = distance / range;
                    // Interpolates from bottom toward top; with range 0 to 100 in the 600-pixel
                    // example, 30 lands at 528 + (82 - 528) * 0.3 = 394.2.
                    var tickY = lineStart + (((lineEnd - lineStart) * ratio));
                    canvas.DrawLine(stageWidthStart, tickY, stageWidthStart + 8, tickY, mTickPaint);
                    canvas.DrawText(majorValue.ToString(), stageWidthEnd, tickY + textOffset, mTextPaint);
                    // Restarts minor counting 10 above the major just drawn, so the next two minor
                    // ticks fall between majors.
                    minorValue = majorValue + 10;
                    majorValue += 30;
                }
                else
                {
                    var distance = minorValue - mMin;
                    var ratio = distance / range;
                    var tickY = lineStart + (((lineEnd - lineStart) * ratio));
                    canvas.DrawLine(stageWidthStart, tickY, stageWidthStart + 4, tickY, mTickPaint);
                    minorValue += 10;
                }
            }
        }

        private void DrawInnerLine(Canvas canvas)
        {
            var lineStart = mEndCenterY + (0.875f * mInnerRadius);
            var lineEndFixed = (mStartCenterY + mInnerRadius);
            // Only the upper bound is capped, so a value above mMax fills exactly to the top.
            var value = Math.Min(mValue, mMax);
            var range = mMax - mMin;
            var distance = value - mMin;
            var ratio = distance / range;
            // Value 50 in 0 to 100 gives ratio 0.5, so in the 600-pixel example the fill ends at
            // 528 + (82 - 528) * 0.5 = 305.
            var lineEnd = lineStart + ((lineEndFixed - lineStart) * ratio);
            canvas.DrawLine(mStageCenterX, mEndCenterY + (0.875f * mInnerRadius), mStageCenterX, lineEnd, mOuterLinePaint);
        }


		/// <summary>
		/// Takes the sizes offered by both specs whatever their mode, then adds the vertical
		/// padding to the height.
		/// </summary>
		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            int p = (PaddingBottom + PaddingTop);
            int measuredWidth = MeasureSpec.GetSize(widthMeasureSpec);
            int measuredHeight = MeasureSpec.GetSize(heightMeasureSpec);
            measuredHeight += p;
            SetMeasuredDimension(measuredWidth, measuredHeight);
        }

        private void DrawInnerCircle(Canvas canvas)
        {
            DrawCircle(canvas, mStageCenterX, mEndCenterY, mInnerRadius, mInnerCirclePaint);
        }

        private void DrawOuterCircle(Canvas canvas)
        {
            DrawCircle(canvas, mStageCenterX, mEndCenterY, mOuterRadius, mOuterCirclePaint);
        }

        private void DrawFirstOuterCircle(Canvas canvas)
        {
            DrawCircle(canvas, mStageCenterX, mEndCenterY, mFirstOuterRadius, mFirstOuterCirclePaint);
        }

        private void DrawCircle(Canvas canvas, float cx, float cy, float radius, Paint paint)
        {
            canvas.DrawCircle(cx, cy, radius, paint);
        }

        private void DrawFirstOuterLine(Canvas canvas)
        {
            // The tube background runs from 0.875 of the first outer radius above the bulb center
            // up to about y 94 in the 600-pixel example, close to where the top arc's ends sit.
            float lineStart = mEndCenterY - (float)(.875 * mFirstOuterRadius);
            float lineEnd = (mStartCenterY) + (float)(.875 * mOuterRadius);
            canvas.DrawLine(mStageCenterX, lineStart
                            , mStageCenterX, lineEnd, mFirstOuterLinePaint);
        }

        public override ViewStates Visibility
        {
            get { return base.Visibility; }

            set
            {
                base.Visibility = value;
            }
        }
        private void DrawFirstOuterCornerArc(Canvas canvas)
        {
            var yMovement = (0.87 * (mFirstOuterRadius));
            // Lifts the arc by 0.87 of the outer radius so it caps the top of the tube.
            float startCenterY = mStartCenterY - (float)yMovement;

            // With radius 67 the oval is about 50 pixels wide; sweeping 180 degrees from -180
            // draws its upper half, which, once stroked, caps the tube at full width.
            RectF lastOuterCornerArc = new RectF((mStageCenterX - (mFirstOuterRadius / 2f)) + xOffset + (0.5f),
                                                 startCenterY + mFirstOuterRadius,
                                                 ((mStageCenterX + (mFirstOuterRadius / 2f)) - xOffset),
                                                 startCenterY + (2 * mFirstOuterRadius) + yOffset);
            canvas.DrawArc(lastOuterCornerArc, -180, 180, false, mFirstOuterArcPaint);
        }
    }
}
