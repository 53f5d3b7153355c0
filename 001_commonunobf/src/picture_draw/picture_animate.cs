using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using common.picture;

namespace common.picture_draw
{
	/// <summary>
	/// Slides the containers of the pictures on screen from their rectangles to the ones of the next
	/// layout. Pictures leaving the page slide by the same offset as those that stay (a row or a
	/// page up/down). When done, the containers keep the end values and on_complete runs.
	/// </summary>
	public class picture_animate
	{
		public static picture_animate inst { get; } = new picture_animate();

		public void animate_arrow_move( ItemsControl ctrl, IReadOnlyList<picture_ctrl_item> pics, int first_pic_index, List<Tuple<Rect, int>> after, double seconds, Action on_complete )
		{
			animate( ctrl, pics, first_pic_index, after, seconds, new QuadraticEase(), on_complete );
		}

		public void animate_page_move( ItemsControl ctrl, IReadOnlyList<picture_ctrl_item> pics, int first_pic_index, List<Tuple<Rect, int>> after, double seconds, Action on_complete )
		{
			animate( ctrl, pics, first_pic_index, after, seconds, new CubicEase { EasingMode = EasingMode.EaseOut }, on_complete );
		}

		private void animate( ItemsControl ctrl, IReadOnlyList<picture_ctrl_item> pics, int first_pic_index, List<Tuple<Rect, int>> after, double seconds, IEasingFunction ease, Action on_complete )
		{
			var targets = new Dictionary<picture_ctrl_item, Rect>();
			foreach( var t in after.Where( t => t.Item2 >= 0 && t.Item2 < pics.Count ) )
				targets[pics[t.Item2]] = t.Item1;
			var now = new List<picture_ctrl_item>();
			for( int i = Math.Max( 0, first_pic_index ); i < pics.Count && pics[i].is_visible; i++ )
				now.Add( pics[i] );

			// the offset of the pictures that stay; if none stays, a whole view up or down
			var stays = now.FirstOrDefault( targets.ContainsKey );
			int new_first = after.Count > 0 ? after.Min( t => t.Item2 ) : first_pic_index;
			Vector shift = stays != null ? targets[stays].TopLeft - stays.rect.TopLeft
				: new Vector( 0, new_first > first_pic_index ? -ctrl.ActualHeight : ctrl.ActualHeight );

			var moves = new List<Tuple<FrameworkElement, Rect, Rect>>();
			foreach( var p in now )
			{
				var container = ctrl.ItemContainerGenerator.ContainerFromItem( p ) as FrameworkElement;
				if( container == null )
					continue;
				var to = targets.ContainsKey( p ) ? targets[p] : Rect.Offset( p.rect, shift );
				moves.Add( Tuple.Create( container, p.rect, to ) );
			}
			if( moves.Count == 0 )
			{
				on_complete();
				return;
			}

			var duration = new Duration( TimeSpan.FromSeconds( seconds ) );
			int pending = moves.Count;
			foreach( var m in moves )
			{
				var c = m.Item1;
				var end = m.Item3;
				EventHandler done = ( s, e ) =>
				{
					// end values become the base values, then the animations let go
					Canvas.SetLeft( c, end.Left );
					Canvas.SetTop( c, end.Top );
					c.Width = end.Width;
					c.Height = end.Height;
					foreach( var dp in new[] { Canvas.LeftProperty, Canvas.TopProperty, FrameworkElement.WidthProperty, FrameworkElement.HeightProperty } )
						c.BeginAnimation( dp, null );
					if( --pending == 0 )
						on_complete();
				};
				slide( c, Canvas.LeftProperty, m.Item2.Left, end.Left, duration, ease, done );
				slide( c, Canvas.TopProperty, m.Item2.Top, end.Top, duration, ease, null );
				slide( c, FrameworkElement.WidthProperty, m.Item2.Width, end.Width, duration, ease, null );
				slide( c, FrameworkElement.HeightProperty, m.Item2.Height, end.Height, duration, ease, null );
			}
		}

		private static void slide( FrameworkElement c, DependencyProperty dp, double from, double to, Duration d, IEasingFunction ease, EventHandler completed )
		{
			var a = new DoubleAnimation( from, to, d ) { EasingFunction = ease };
			if( completed != null )
				a.Completed += completed;
			c.BeginAnimation( dp, a );
		}
	}
}
