namespace PictureFilter
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// A border that zooms its child image with the mouse wheel and pans it while the left button
    /// drags. It works on the transforms that Utility.CorrectForOrientation gives the image, so
    /// orientation and zoom don't undo each other.
    /// </summary>
    public class ZoomBorder : Border
    {
        /// <summary>
        /// Where the drag started, and the translation at that moment.
        /// </summary>
        private Point m_DragStart;
        private Point m_TranslateAtDragStart;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZoomBorder"/> class.
        /// </summary>
        public ZoomBorder()
        {
            this.MouseWheel += this.OnMouseWheel;
            this.MouseLeftButtonDown += this.OnMouseLeftButtonDown;
            this.MouseLeftButtonUp += this.OnMouseLeftButtonUp;
            this.MouseMove += this.OnMouseMove;
        }

        /// <summary>
        /// Gets the transform of the given type from the child's transform group, or null while the
        /// child has none.
        /// </summary>
        private T ChildTransform<T>() where T : Transform
        {
            var group = this.Child == null ? null : this.Child.RenderTransform as TransformGroup;
            return group == null ? null : group.Children.OfType<T>().FirstOrDefault();
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scale = this.ChildTransform<ScaleTransform>();
            if (scale != null)
            {
                // Each notch zooms by a fifth; the magnitude never drops below the original size.
                double zoom = e.Delta > 0 ? 1.2 : 1 / 1.2;
                double scaleX = Math.Max(1, Math.Abs(scale.ScaleX) * zoom);
                double scaleY = Math.Max(1, Math.Abs(scale.ScaleY) * zoom);
                scale.ScaleX = Math.Sign(scale.ScaleX) * scaleX;
                scale.ScaleY = Math.Sign(scale.ScaleY) * scaleY;
            }
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var translate = this.ChildTransform<TranslateTransform>();
            if (translate != null)
            {
                this.m_DragStart = e.GetPosition(this);
                this.m_TranslateAtDragStart = new Point(translate.X, translate.Y);
                this.Child.CaptureMouse();
            }
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.Child != null)
            {
                this.Child.ReleaseMouseCapture();
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            var translate = this.ChildTransform<TranslateTransform>();
            if (translate != null && this.Child.IsMouseCaptured)
            {
                Vector moved = e.GetPosition(this) - this.m_DragStart;
                translate.X = this.m_TranslateAtDragStart.X + moved.X;
                translate.Y = this.m_TranslateAtDragStart.Y + moved.Y;
            }
        }
    }
}
