/*
 * Draws a full-screen drag-selection box and passes the finished rectangle to the squad manager.
 * The router's update events store the rectangle and active flag that _Draw reads, and its
 * completion event triggers the camera-based selection.
 */
using CortexZero.Squad;
using Godot;
namespace CortexZero.Input; public partial class SelectionBoxController:Control{[Export] public Color FillColor{get;set;}=new Color(0,0.94f,1,.08f);[Export] public Color BorderColor{get;set;}=new Color(0,0.94f,1,.9f);Rect2 _rect;bool _active;UnifiedInputRouter _router;
 /// <summary>
 /// The connection is deferred so the group lookup runs after the current ready pass.
 /// </summary>
 public override void _Ready(){MouseFilter=MouseFilterEnum.Ignore;SetAnchorsPreset(LayoutPreset.FullRect);CallDeferred(MethodName.ConnectRouter);}
 /// <summary>
 /// If no router is found, nothing is ever drawn or selected.
 /// </summary>
 void ConnectRouter(){_router=GetTree().GetFirstNodeInGroup("input_router") as UnifiedInputRouter;if(_router==null)return;_router.BoxSelectionUpdated+=(r,a)=>{_rect=r;_active=a;QueueRedraw();};_router.BoxSelectionCompleted+=OnCompleted;}
 /// <summary>
 /// Drags whose size vector is shorter than 6, e.g. 3 by 4 giving 5, are ignored.
 /// </summary>
 void OnCompleted(Rect2 rect){if(rect.Size.Length()<6f)return;var m=GetTree().GetFirstNodeInGroup("squad_manager") as SquadManager;var cam=GetViewport().GetCamera3D();if(m!=null&&cam!=null)m.SelectInScreenRect(cam,rect,_router?.IsAdditiveHeld??false);}
 /// <summary>
 /// The rectangle is mapped from viewport space into this control's local space before drawing.
 /// </summary>
 public override void _Draw(){if(!_active)return;Rect2 r=GetGlobalTransformWithCanvas().AffineInverse()*_rect;DrawRect(r,FillColor,true);DrawRect(r,BorderColor,false,1.5f);float s=10f;foreach(var p in new[]{r.Position,r.Position+new Vector2(r.Size.X,0),r.End,r.Position+new Vector2(0,r.Size.Y)})DrawCircle(p,2.5f,BorderColor);DrawLine(r.Position,r.Position+new Vector2(s,0),new Color("#FF9E00"),2);DrawLine(r.Position,r.Position+new Vector2(0,s),new Color("#FF9E00"),2);}
}
