/*
 * Builds and rebuilds the repair workshop screen from code under one 1440x720 panel, covering the
 * session menu, the paid-entry confirmation, the help page, a live repair round, and the result or
 * failure screens. Render clears every child and redraws from the saved state, read from
 * RepairWorkshopService or from a snapshot passed to Preview. It picks the screen from the
 * _confirm, _menu and _help flags, then from the attempt. Every button, drag, tap or discard calls
 * the service with the revision seen at render time, then calls Render again. Tick runs at most
 * every 0.2 s of unscaled time and updates only the clock or countdown text in place, falling back
 * to a full Render when the state changes.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests;
namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
 internal sealed class RepairWorkshopView{
  /// <summary>
  /// Only sprites in the Workshop folder whose name matches a scrap catalog Id are kept in _parts;
  /// icons are looked up by name from a separate folder.
  /// </summary>
  private readonly Image _blue;private readonly TMP_Text _font;private readonly Sprite _burgundy;private readonly Sprite[] _icons=Resources.LoadAll<Sprite>("SideQuests/Workshop/WorkshopIcons");private readonly Sprite[] _parts=Resources.LoadAll<Sprite>("SideQuests/Workshop").Where(s=>WorkshopScrapCatalog.All.Any(p=>p.Id==s.name)).ToArray();private readonly Action _close,_sound;
  /// <summary>
  /// _selected is -1 when no part is picked. _lastActionFrame lets only one button action run per
  /// frame. _quote and _quoteRevision are captured by AskEntry and passed unchanged to Begin when
  /// the entry is confirmed.
  /// </summary>
  private RepairWorkshopSave _preview;private RepairWorkshopMode _mode;private Sprite _portrait;private bool _menu,_help,_confirm;private int _selected=-1,_lastActionFrame=-1,_quote,_quoteRevision;private string _error="";internal RectTransform Root{get;}
  private float _nextClockRefresh;
  /// <summary>
  /// The root Image is a raycast target so clicks don't reach what lies behind the panel. The panel
  /// starts hidden, and Clear turns it on at the first Render.
  /// </summary>
  internal RepairWorkshopView(Transform parent,Image board,Image blue,TMP_Text font,Sprite burgundy,Action close,Action sound){_blue=blue;_font=font;_burgundy=burgundy;_close=close;_sound=sound;Root=SpecialWeaponQuestVisuals.Panel(parent,"RepairWorkshop",board,0,0,1440,720).rectTransform;Root.GetComponent<Image>().raycastTarget=true;Root.gameObject.SetActive(false);}
  internal void Open(RepairWorkshopMode? tutorial,Sprite portrait){
   // Starts on the menu only when no tutorial mode is given.
   _confirm=false;_preview=null;_portrait=portrait;_selected=-1;_help=false;_error="";_menu=tutorial==null;
   // A tutorial mode starts its round 0 at once. If the service refuses, the view falls back to
   // the menu and keeps the service's message in _error so the menu note can show it.
   if(tutorial!=null){_mode=tutorial.Value;if(!RepairWorkshopService.Begin(_mode,0,out _error)){_menu=true;}else{_error="";}}
   // While a paid session is unfinished, or the cooldown has run out, opening goes straight to the
   // entry confirmation. AskEntry renders on its own, so the method returns here.
   if(tutorial==null){RepairWorkshopService.Refresh(RepairWorkshopMode.Paid);RepairWorkshopSave snapshot=RepairWorkshopService.Load();if((!snapshot.runEnded&&snapshot.paidRound<5)||RepairWorkshopRules.Remaining(snapshot,RepairWorkshopService.UtcNow)==0L){AskEntry(snapshot);return;}}
   Render();
  }
internal void Preview(RepairWorkshopSave snapshot,RepairWorkshopMode mode,Sprite portrait,bool menu,int selected,bool compact){_confirm=false;_preview=snapshot;_mode=mode;_portrait=portrait;_menu=menu;_selected=selected;_help=false;_error="";Render();}
  /// <summary>
  /// Maps the corners of Screen.safeArea into the parent's local space. Overlay canvases need a
  /// null camera for this. The panel is fitted only if both corners convert.
  /// </summary>
  internal void FitViewport(){Canvas canvas=Root.GetComponentInParent<Canvas>();if(!canvas)return;Camera camera=canvas.renderMode==RenderMode.ScreenSpaceOverlay?null:canvas.worldCamera;RectTransform parent=(RectTransform)Root.parent;Vector2 min,max;if(RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,Screen.safeArea.min,camera,out min)&&RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,Screen.safeArea.max,camera,out max))Fit(Rect.MinMaxRect(min.x,min.y,max.x,max.y));}
  /// <summary>
  /// The scale is the smallest of 1.25 and the two ratios after a 16-unit margin. For example, a
  /// 1280x720 area gives min(1.25, 1264/1440 = 0.878, 704/720 = 0.978) = 0.878, while 1920x1080 is
  /// capped at 1.25.
  /// </summary>
  internal void Fit(Rect available){float scale=Mathf.Min(1.25f,(available.width-16f)/Root.sizeDelta.x,(available.height-16f)/Root.sizeDelta.y);Root.localScale=Vector3.one*scale;Root.localPosition=available.center;}
  internal void Tick(){
   // Previews never tick. Unscaled time keeps the countdown moving while the game is paused.
   if(_preview!=null||Time.unscaledTime<_nextClockRefresh)return;_nextClockRefresh=Time.unscaledTime+.2f;
   // The time left is the full round duration until a deadline exists. After that it is the
   // deadline minus the later of now and lastSeenUtc, clamped at 0, so a clock set earlier than
   // the last save adds no time back. For example, 75 s shows "01:15", and 15 s or less turns red.
   if((!_menu&&!_confirm)){if(RepairWorkshopService.Refresh(_mode)){Render();return;}RepairWorkshopSave s=RepairWorkshopService.Load();RepairAttempt attempt=RepairWorkshopService.Attempt(s,_mode);TMP_Text clock=Root.Find("Clock/Time")?.GetComponent<TMP_Text>();if(clock&&attempt!=null){long r=attempt.deadlineUtc==0?RepairWorkshopRules.Duration(attempt.round):Math.Max(0,attempt.deadlineUtc-Math.Max(RepairWorkshopService.UtcNow,s.lastSeenUtc));clock.text=RepairWorkshopRules.Complete(attempt)?"Listo":TimeSpan.FromSeconds(r).ToString(@"mm\:ss");clock.color=r<=15?new Color(1,.4f,.25f):Color.white;}return;}
   // The menu and confirm screens only need updating once a session has ended or all five paid
   // rounds are played, because only then is a cooldown running.
   RepairWorkshopSave save=RepairWorkshopService.Load();if(!save.runEnded&&save.paidRound<5)return;long remaining=RepairWorkshopRules.Remaining(save,RepairWorkshopService.UtcNow);
   // When the cooldown reaches zero while the Paid button is still disabled, a full Render enables
   // it and changes its label. Until then only the hh:mm:ss status text is rewritten.
   Button button=Root.Find("Paid")?.GetComponent<Button>();if(remaining==0&&button!=null&&!button.interactable){Render();return;}TMP_Text status=Root.Find("SessionStatus/Status")?.GetComponent<TMP_Text>();if(status!=null&&remaining>0)status.text="Nueva sesión en "+TimeSpan.FromSeconds(remaining).ToString(@"hh\:mm\:ss");
  }
  /// <summary>
  /// Walks backwards so indices stay valid while children go. Each child is deactivated first
  /// because Destroy waits until the end of the frame. Outside play mode Unity needs
  /// DestroyImmediate.
  /// </summary>
  private void Clear(){for(int i=Root.childCount-1;i>=0;i--){GameObject child=Root.GetChild(i).gameObject;child.SetActive(false);if(Application.isPlaying)UnityEngine.Object.Destroy(child);else UnityEngine.Object.DestroyImmediate(child);}
   // The size is reset because Fit scales against sizeDelta.
   Root.sizeDelta=new Vector2(1440,720);Root.gameObject.SetActive(true);
  }
  /// <summary>
  /// Auto-sizing may shrink text by at most 2 points below the requested size.
  /// </summary>
  private TMP_Text Text(Transform parent,string name,string value,float x,float y,float width,float height,float size=30){TMP_Text text=SpecialWeaponQuestVisuals.Text(parent,name,_font,value,x,y,width,height,size,TextAlignmentOptions.Center);text.color=Color.white;text.enableAutoSizing=true;text.fontSizeMin=size-2;text.fontSizeMax=size;return text;}
  private Image Plaque(Transform parent,string name,float x,float y,float width,float height){Image plaque=SpecialWeaponQuestVisuals.Image(parent,name,_burgundy,x,y,width,height);plaque.type=Image.Type.Sliced;plaque.preserveAspect=false;return plaque;}
  private Button Button(Transform parent,string name,string label,float x,float y,float width,float height,Action act,bool enabled=true){Image image=SpecialWeaponQuestVisuals.Panel(parent,name,_blue,x,y,width,height);image.raycastTarget=true;Button button=image.gameObject.AddComponent<Button>();button.targetGraphic=image;button.interactable=enabled;ColorBlock c=button.colors;c.disabledColor=new Color(.42f,.42f,.42f);button.colors=c;
   // Drops any second click in the same frame across all of this view's buttons, then plays the
   // sound before running the action.
   button.onClick.AddListener(()=>{if(_lastActionFrame==Time.frameCount)return;_lastActionFrame=Time.frameCount;_sound?.Invoke();act();});
   // An empty label adds no text child; ActionButton relies on this to lay out its own label.
   if(!string.IsNullOrEmpty(label))Text(image.transform,"Label",label,0,0,width-28,height-12,30);return button;
  }
  /// <summary>
  /// A key with no matching icon gives the Image a null sprite.
  /// </summary>
  private void Graphic(Transform parent,string key,float x,float y,float size){SpecialWeaponQuestVisuals.Image(parent,key,_icons.FirstOrDefault(s=>s.name==key),x,y,size,size);}
  /// <summary>
  /// Draws the icon 25 units left of x and the count 39 units right of it. The text height is at
  /// least 42 and the font is capped at 30.
  /// </summary>
  private void Amount(Transform parent,string icon,string count,float x,float y,float size=46){Graphic(parent,icon,x-25,y,size);Text(parent,icon+"Count",count,x+39,y,86,Math.Max(42,size+4),Math.Min(30,size));}
  private void Header(string title){Image heading=SpecialWeaponQuestVisuals.Panel(Root,"Heading",_blue,-36,300,1140,78);Text(heading.transform,"Title",title,0,0,1090,66,36);if(_portrait)SpecialWeaponQuestVisuals.Image(Root,"Roque",_portrait,-656,300,85,85);
   Button(Root,"Help","?",590,300,80,78,()=>{_help=!_help;Render();});Button(Root,"Close","X",676,300,74,78,_close);
  }
  internal void Render(){
   Clear();RepairWorkshopSave s=_preview??RepairWorkshopService.Load();
   // Order of priority is confirmation, then menu, then the round. Help replaces only the body, so
   // the header with its close and help buttons stays.
   if(_confirm){Header("El taller de Roque");if(_help){Help();return;}Confirm(s);return;}
   if(_menu){Header("El taller de Roque");if(_help){Help();return;}Menu(s);return;}
   RepairAttempt a=RepairWorkshopService.Attempt(s,_mode);
   // Without an initialized attempt the view switches to the menu. The recursive call ends there
   // because _menu is now set.
   if(a==null||!a.initialized){_menu=true;Render();return;}
   // The third branch covers every mode other than Paid and Practice and counts two rounds.
   string mode=_mode==RepairWorkshopMode.Paid?$"Pedido {a.round+1}/5 · ${RepairWorkshopRules.Payout(a.round)}":_mode==RepairWorkshopMode.Practice?$"Práctica · Nivel {a.round+1}":$"La caja de Tomás · {a.round+1}/2";Header(mode);
   if(_help){Help();return;}
   RepairOrder order=RepairWorkshopRules.Orders[a.round];

   // Counts are clamped to the requirement, so 4 gears against 3 shows 3/3. The spring slot
   // appears only when the order needs springs.
   Image plaque=Plaque(Root,"OrderRequirements",-400,196,580,110);Amount(plaque.transform,"Gear",Math.Min(a.gears,order.Gears)+"/"+order.Gears,-195,0,62);Amount(plaque.transform,"Hinge",Math.Min(a.hinges,order.Hinges)+"/"+order.Hinges,-5,0,62);if(order.Springs>0)Amount(plaque.transform,"Spring",Math.Min(a.springs,order.Springs)+"/"+order.Springs,185,0,62);
   Image clock=Plaque(Root,"Clock",40,196,260,110);long r=a.deadlineUtc==0?RepairWorkshopRules.Duration(a.round):Math.Max(0,a.deadlineUtc-Math.Max(RepairWorkshopService.UtcNow,s.lastSeenUtc));
   Text(clock.transform,"Time",RepairWorkshopRules.Complete(a)?"Listo":TimeSpan.FromSeconds(r).ToString(@"mm\:ss"),0,0,240,78,42);
   Image wallet=Plaque(Root,"Budget",445,196,480,110);Text(wallet.transform,"Heading","Fichas / Arandelas",0,34,450,32,22);Amount(wallet.transform,"Token",a.tokens.ToString(),-115,-14,55);Amount(wallet.transform,"Washers",a.components.ToString(),110,-14,55);
   // A selection pointing at a part whose bit is already set in usedMask is dropped before
   // drawing.
   if(a.delivered){Result(s);return;}if(a.failed||!RepairWorkshopRules.CanFinish(a)){Failure(a,s);return;}if(_selected>=0&&(a.usedMask&(1<<_selected))!=0)_selected=-1;
   Image bin=SpecialWeaponQuestVisuals.Image(Root,"ScrapBin",Resources.Load<Sprite>("SideQuests/Workshop/ScrapTray"),-240,-75,900,420);bin.preserveAspect=false;Image trash=SpecialWeaponQuestVisuals.Image(Root,"TrashDropZone",Resources.Load<Sprite>("SideQuests/Workshop/TrashBin"),470,-250,200,150);
   // Parts are drawn in an order sorted by LayoutHash, and used parts are skipped. Positions
   // default to hash % 470 - 235 for x (-235 to 234) and hash % 180 - 90 for y (-90 to 89), with a
   // tilt of -27 to 27 degrees. A saved position replaces the default when the arrays match the
   // part count and it isn't (0,0), so (0,0) counts as unset. Moves and discards in a preview
   // change the snapshot's attempt locally; otherwise they go to the service. The picked part gets
   // a gold outline.
   foreach(int picked in Enumerable.Range(0,order.Parts.Length).OrderBy(i=>LayoutHash(a.layoutSeed,i+64)).ToArray())if((a.usedMask&(1<<picked))==0){float x=(int)(LayoutHash(a.layoutSeed,picked)%470)-235,y=(int)(LayoutHash(a.layoutSeed,picked+32)%180)-90;if(a.partX!=null&&a.partX.Length==order.Parts.Length&&(a.partX[picked]!=0||a.partY[picked]!=0)){x=a.partX[picked];y=a.partY[picked];}Image part=SpecialWeaponQuestVisuals.Image(bin.transform,"Part_"+picked,PartSprite(a,picked),x,y,158,158);part.raycastTarget=true;part.gameObject.AddComponent<WorkshopScrapHitMask>().Configure(WorkshopScrapCatalog.Visual(a,picked));part.transform.localRotation=Quaternion.Euler(0,0,(int)(LayoutHash(a.layoutSeed,picked+96)%55)-27);part.gameObject.AddComponent<RepairWorkshopDragPart>().Configure(bin.rectTransform,trash.rectTransform,p=>{if(_preview!=null){if(a.partX==null||a.partX.Length!=order.Parts.Length){a.partX=new float[order.Parts.Length];a.partY=new float[order.Parts.Length];}a.partX[picked]=p.x;a.partY[picked]=p.y;}else RepairWorkshopService.MovePart(_mode,s.revision,picked,p.x,p.y);},()=>{_selected=picked;_error="";_sound?.Invoke();Render();},()=>{_sound?.Invoke();if(_preview!=null)RepairWorkshopRules.Apply(a,picked,RepairOperation.Discard,out _error);else RepairWorkshopService.Act(_mode,s.revision,picked,RepairOperation.Discard,out _error);_selected=-1;Render();});if(_selected==picked){Outline o=part.gameObject.AddComponent<Outline>();o.effectColor=new Color(1,.78f,.1f);o.effectDistance=new Vector2(3,-3);}}
   Text(Root,"RummageHint","Mueve las piezas. Toca para revisar.",-240,-307,890,60,25);
   Actions(a,s);
  }
  /// <summary>
  /// A pure integer mix of seed and index, so the same seed gives the same scatter, order and tilt
  /// on every Render. Offsetting the index by 32, 64 or 96 gives separate values for y, draw order
  /// and rotation.
  /// </summary>
  private static uint LayoutHash(int seed,int index){unchecked{int x=seed^((index+1)*unchecked((int)0x9e3779b9));x=(x^(int)((uint)x>>16))*unchecked((int)0x7feb352d);x=(x^(int)((uint)x>>15))*unchecked((int)0x846ca68b);return(uint)(x^(int)((uint)x>>16));}}
  /// <summary>
  /// Prefers the catalog sprite for the part's visual and falls back to the order part's icon.
  /// </summary>
  private Sprite PartSprite(RepairAttempt a,int index){string catalogId=WorkshopScrapCatalog.Visual(a,index);return _parts.FirstOrDefault(p=>p.name==catalogId) ?? _icons.FirstOrDefault(p=>p.name==PartIcon(RepairWorkshopRules.Orders[a.round].Parts[index]));}
  /// <summary>
  /// A Gear costing more than 3 shows as BrokenGear; cost 4 gives BrokenGear, cost 3 stays Gear.
  /// </summary>
  private static string PartIcon(RepairPart part){return part.Icon=="Gear"&&part.Cost>3?"BrokenGear":part.Icon;}
  /// <summary>
  /// Strips the category prefix and upper-cases the first letter, so "Engranaje oxidado" becomes
  /// "Oxidado". At least one character must remain.
  /// </summary>
  private static string ShortName(RepairPart p){string n=p.Name.Replace("Engranaje ","").Replace("Bisagra ","").Replace("Resorte ","").Replace("Mecanismo usado","Mecanismo").Replace("Tubo inservible","Restos");return char.ToUpperInvariant(n[0])+n.Substring(1);}
  private void Actions(RepairAttempt a,RepairWorkshopSave s){Image actions=Plaque(Root,"ActionTray",470,-15,435,300);
   // When the order is complete, the tray shows only Deliver. Any delivery error replaces the
   // ready message.
   if(RepairWorkshopRules.Complete(a)){Text(actions.transform,"Ready",string.IsNullOrEmpty(_error)?"¡Pedido listo!":_error,0,50,400,100,30);Button(actions.transform,"Deliver","Entregar",0,-80,385,90,()=>{if(RepairWorkshopService.Deliver(_mode,s.revision,out _error))_error="";Render();});return;}
   if(_selected<0){Text(actions.transform,"Choose","Revisar",0,90,390,70,32);Graphic(actions.transform,"Assembly",0,-20,100);return;}
   RepairPart part=RepairWorkshopRules.Orders[a.round].Parts[_selected];Text(actions.transform,"Selection",WorkshopScrapCatalog.Name(a,_selected),0,123,395,40,28);SpecialWeaponQuestVisuals.Image(actions.transform,"InspectedPart",PartSprite(a,_selected),0,73,50,50);
   // The index is copied into i because _selected is reset inside the action. Selection is cleared
   // whether or not the service accepts the action, and a refusal leaves its message in _error.
   // Repair is enabled only if the part is repairable and both tokens and washers cover its cost.
   int i=_selected;Action<RepairOperation> act=op=>{if(RepairWorkshopService.Act(_mode,s.revision,i,op,out _error))_error="";_selected=-1;Render();};ActionButton(actions.transform,"Repair",part.Cost==0?"Usar":"Reparar",0,-2,385,()=>act(RepairOperation.Repair),part.Cost,part.Components,null,part.Repairable&&a.tokens>=part.Cost&&!(a.components<(part.Components)));
   // Recycle takes the full 385 width unless the part has salvage. In that case it shares the row
   // with Dismantle as two 195-wide buttons at x = ±105.
   ActionButton(actions.transform,"Recycle","Reciclar",part.Salvage>0?-105:0,-103,part.Salvage>0?195:385,()=>act(RepairOperation.Recycle),part.Recycle,0,"Token",true);if(part.Salvage>0)ActionButton(actions.transform,"Dismantle","Desmontar",105,-103,195,()=>act(RepairOperation.Dismantle),part.Salvage,0,"Washers",true);
   if(!string.IsNullOrEmpty(_error))Text(Root,"ActionError",_error,460,-313,440,70,22);
  }
 /// <summary>
 /// With a gain icon the button shows only "+amount". Otherwise it shows costs with a minus sign,
 /// and the token count moves left to make room for washers when they are needed. Buttons narrower
 /// than 250 use 22-point labels.
 /// </summary>
 private void ActionButton(Transform parent,string name,string label,float x,float y,float width,Action action,int tokens,int components,string gain,bool enabled=true){Button b=Button(parent,name,"",x,y,width,96,action,enabled);Text(b.transform,"Label",label,0,16,width-20f,38,width<250?22:28);if(gain!=null){Amount(b.transform,gain,"+"+tokens,0,-22,32);return;}Amount(b.transform,"Token",tokens==0?"0":"−"+tokens,components>0?-65:0,-22,32);if(components>0)Amount(b.transform,"Washers","−"+components,75,-22,32);}private void Retry(RepairWorkshopSave s){if(RepairWorkshopService.Retry(_mode,s.revision,out _error))_error="";_selected=-1;Render();}
 /// <summary>
 /// The paid receipt shows the payout of the round before paidRound, clamped at 0. Paid sessions
 /// with rounds left go back through the entry confirmation. Paid and practice modes otherwise
 /// return to the menu, and the remaining mode closes the view.
 /// </summary>
 private void Result(RepairWorkshopSave s){Text(Root,"Success","¡Pedido entregado!",0,30,1250,85,40);Text(Root,"Receipt",_mode==RepairWorkshopMode.Paid?$"+${RepairWorkshopRules.Payout(Math.Max(0,s.paidRound-1))} · Sesión: ${s.earned}/$200":_mode==RepairWorkshopMode.Practice?"Práctica completada":"Un paso más para recuperar la caja",0,-60,1240,80,30);if(_mode==RepairWorkshopMode.Paid&&s.paidRound<5)Button(Root,"NextRound","Siguiente pedido",0,-230,800,100,()=>AskEntry(s));else Button(Root,"Back","Volver",0,-230,800,100,()=>{if(_mode==RepairWorkshopMode.Paid||_mode==RepairWorkshopMode.Practice){_menu=true;Render();}else _close();});}
 /// <summary>
 /// Paid failures keep earnings and only go back; other modes can retry for free.
 /// </summary>
 private void Failure(RepairAttempt a,RepairWorkshopSave s){Text(Root,"FailureTitle",a.timedOut?"Se acabó el tiempo":"No alcanza para terminar",0,30,1250,80,38);Text(Root,"FailureReason",a.timedOut?"El pedido quedó incompleto.":RepairWorkshopRules.Failure(a),0,-70,1150,130,30);if(_mode==RepairWorkshopMode.Paid){Text(Root,"KeptEarnings",$"Conservas lo cobrado: ${s.earned}",0,-165,1150,60,28);Button(Root,"Back","Volver",0,-260,800,90,()=>{_menu=true;Render();});}else Button(Root,"Retry","Reintentar gratis",0,-245,800,100,()=>Retry(s));}
 /// <summary>
 /// On refusal the current screen is redrawn so it can show _error. On success all overlay flags
 /// are cleared and the round is drawn.
 /// </summary>
 private void Begin(RepairWorkshopMode mode,int round,int fee=-1,int revision=-1){if(!RepairWorkshopService.Begin(mode,round,out _error,fee,revision)){Render();return;}
  _mode=mode;_confirm=false;_menu=false;_help=false;_selected=-1;_error="";Render();
 }
 /// <summary>
 /// Waiting means the session is finished and still cooling down. Available means no session has
 /// started or the cooldown is over. Otherwise a paid session is in progress.
 /// </summary>
 private void Menu(RepairWorkshopSave s){long locked=RepairWorkshopRules.Remaining(s,RepairWorkshopService.UtcNow);bool waiting=(s.runEnded||s.paidRound>=5)&&locked>0;bool available=s.sessionStartedUtc==0||((s.runEnded||s.paidRound>=5)&&locked==0);
  Image status=Plaque(Root,"SessionStatus",0,162,1280,154);string title=waiting?"Nuevos pedidos en "+TimeSpan.FromSeconds(locked).ToString(@"hh\:mm\:ss"):available?"Primera ronda gratis · Premios hasta $200":$"Pedido {s.paidRound+1}/5 · ${RepairWorkshopRules.Payout(s.paidRound)}";Text(status.transform,"Status",title,0,32,1200,70,36);Text(status.transform,"Earnings",available?"Nueva sesión cada 24 horas":$"Cobrado: ${s.earned}/$200",0,-36,1200,56,28);
  // The button stays disabled while waiting; Tick re-renders once the cooldown ends.
  Button(Root,"Paid",waiting?"En espera":available?"Empezar":"Continuar",0,12,1000,100,()=>AskEntry(s),!waiting);
  // round copies i so each lambda keeps its own level. The five buttons sit 260 apart, from x =
  // -520 to 520.
  Text(Root,"PracticeTitle","Práctica · Sin recompensas",0,-97,1250,70,30);for(int i=0;i<5;i++){int round=i;Button(Root,"Practice_"+i,"Nivel "+(i+1),-520+i*260,-192,245,100,()=>Begin(RepairWorkshopMode.Practice,round));}
  // A pending error replaces the standing rule note.
  Text(Root,"Note",string.IsNullOrEmpty(_error)?"La entrada sube al ganar. Una derrota termina la sesión.":_error,0,-295,1230,65,28);}
 private void AskEntry(RepairWorkshopSave s){_quote=RepairWorkshopService.Quote(s);_quoteRevision=s.revision;_confirm=true;_help=false;Render();}
 /// <summary>
 /// Fresh means a new session starting at round 0. savedRun means an initialized paid attempt that
 /// has neither failed nor been delivered, which is continued without another fee.
 /// </summary>
 private void Confirm(RepairWorkshopSave s){bool fresh=(s.runEnded||s.paidRound>=5)&&RepairWorkshopRules.Remaining(s,RepairWorkshopService.UtcNow)==0;int round=fresh?0:s.paidRound;bool savedRun=s.paid!=null&&s.paid.initialized&&!s.paid.failed&&!s.paid.delivered;
  Image plaque=Plaque(Root,"EntryConfirmation",0,20,1200,380);Text(plaque.transform,"Cost",savedRun?"Continuar · Sin otro cobro":_quote==0?"Primera ronda · Gratis":$"Entrada: ${_quote}",0,118,1100,85,40);
  // A saved run shows its time left by the same formula as the clock. Otherwise it shows the
  // round's full duration in seconds.
  long duration=savedRun?Math.Max(0,s.paid.deadlineUtc-Math.Max(RepairWorkshopService.UtcNow,s.lastSeenUtc)):RepairWorkshopRules.Duration(round);string time=savedRun&&RepairWorkshopRules.Complete(s.paid)?"Listo":duration+" s";
  Text(plaque.transform,"Prize",$"Premio: ${RepairWorkshopRules.Payout(round)} · {time}",0,24,1080,72,34);Text(plaque.transform,"Risk","Si pierdes, la entrada no se devuelve.\nConservas los premios anteriores.",0,-91,1080,108,28);
  // An error takes the place of the practice link at the bottom.
  Button(Root,"ConfirmEntry",savedRun?"Continuar":_quote==0?"Jugar gratis":$"Pagar ${_quote} y jugar",-310,-225,580,90,()=>Begin(RepairWorkshopMode.Paid,0,_quote,_quoteRevision));Button(Root,"DeclineEntry","Ahora no",310,-225,580,90,_close);if(!string.IsNullOrEmpty(_error)){Text(Root,"EntryError",_error,0,-326,1300,44,24);return;}
  Button(Root,"PracticeMenu","Práctica gratis",0,-316,440,60,()=>{_confirm=false;_menu=true;Render();});}
 /// <summary>
 /// Three icon rows are placed 100 units apart starting at y = 95, and Entendido clears _help to
 /// return to the previous screen.
 /// </summary>
 private void Help(){Text(Root,"HelpTitle","Completa el pedido sin agotar los recursos",0,193,1280,70,34);var rows=new[]{("Token","Fichas: pagan las reparaciones."),("Washers","Arandelas: se usan en algunas reparaciones."),("Assembly","Desmontar da arandelas. Reciclar puede dar fichas.")};for(int i=0;i<rows.Length;i++){Graphic(Root,rows[i].Item1,-530,95-i*100,80);Text(Root,"Help_"+i,rows[i].Item2,80,95-i*100,1050,80,28);}Text(Root,"Rules","El reloj sigue al salir. Perder termina la sesión.\nNueva sesión cada 24 h. La práctica permite reintentar.",0,-213,1250,95,28);Button(Root,"HelpBack","Entendido",0,-302,730,76,()=>{_help=false;Render();});
}
}}
