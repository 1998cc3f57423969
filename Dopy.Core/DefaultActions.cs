/*
 * Builds the pet's menu catalog by registering every action into the controller's ActionRegistry,
 * each a stable id, a display label and a handler lambda that captures the controller and calls
 * into it when the id is triggered. Most entries only forward their animation name to
 * PlayAnimation, and the rest call posture, work, wall-hiding, keep-awake, system-activity or
 * visibility methods. The registry's All() returns entries in registration order, so the order of
 * these calls is the order a menu built from All() shows. Register must run once against a
 * controller whose Actions registry already exists.
 */
using Dopy.Core.Context;

namespace Dopy.Core
{
    /// <summary>
    /// The catalog of everything the pet can do:
    /// Actions (one-shot animations), Rest levels, Work states, System state, Window.
    /// </summary>
    public static class DefaultActions
    {
        /// <summary>
        /// Registers every entry against the given controller; the lambdas hold a reference to it,
        /// so they act on this same instance whenever they are triggered later.
        /// </summary>
        public static void Register(PetController c)
        {
            // The registry indexes by id with an overwriting assignment but appends every entry to
            // its list, so a repeated id would leave two visible menu items while Trigger reaches
            // only the later handler; the ids below are all distinct.
            var r = c.Actions;

            // --- Actions: one-shot animations ---
            r.Register("groom",        "Groom (舔爪理毛)",            () => c.PlayAnimation("groom"));
            // Each label pairs an English name with a Chinese one in parentheses; only the id, the
            // first argument, is used for lookup by Trigger.
            r.Register("stretchyawn",  "Stretch & yawn (伸展打哈欠)", () => c.PlayAnimation("stretchyawn"));
            r.Register("playalone",    "Play alone (独自玩耍)",       () => c.PlayAnimation("playalone"));
            r.Register("happy1",       "Happy 1 (开心1)",             () => c.PlayAnimation("happy1"));
            r.Register("happy2",       "Happy 2 (开心2)",             () => c.PlayAnimation("happy2"));
            r.Register("happy3",       "Happy 3 (开心3)",             () => c.PlayAnimation("happy3"));
            r.Register("joy",          "Joy (喜-开心惊喜)",             () => c.PlayAnimation("joy"));
            r.Register("anger",        "Anger (怒-生气发怒)",           () => c.PlayAnimation("anger"));
            r.Register("sorrow",       "Sorrow (哀-伤心难过)",          () => c.PlayAnimation("sorrow"));
            r.Register("cheer",        "Cheer (乐-欢乐大笑)",           () => c.PlayAnimation("cheer"));
            r.Register("scared",       "Scared (惊吓-受惊吓)",          () => c.PlayAnimation("scared"));
            r.Register("sobface",      "Sob (委屈捂脸大哭)",            () => c.PlayAnimation("sobface"));
            r.Register("childday",     "Children's Day (六一儿童节)", () => c.PlayAnimation("childday"));
            r.Register("gangnam",      "Gangnam Style (江南Style骑马舞)", () => c.PlayAnimation("gangnam"));
            r.Register("christmas",    "Christmas (圣诞节)",          () => c.PlayAnimation("christmas"));
            r.Register("stinkdance",   "Am I smelly? (我很臭吗？)",   () => c.PlayAnimation("stinkdance"));
            r.Register("takeoff",      "Take off (表情包起飞)",       () => c.PlayAnimation("takeoff"));
            r.Register("boxing",       "Boxing (拳击)",               () => c.PlayAnimation("boxing"));
            r.Register("heatmelt",     "Heat melt (热化了)",          () => c.PlayAnimation("heatmelt"));
            r.Register("licklens",     "Lick the lens (冲过来舔镜头)", () => c.PlayAnimation("licklens"));
            r.Register("bounce",       "Bounce (开心蹦跳)",           () => c.PlayAnimation("bounce"));
            r.Register("wiggle",       "Wiggle (开心扭扭)",           () => c.PlayAnimation("wiggle"));
            r.Register("pawwave",      "Paw wave (开心挥爪)",         () => c.PlayAnimation("pawwave"));
            r.Register("chasetail",    "Chase tail (追尾巴)",         () => c.PlayAnimation("chasetail"));
            r.Register("knead",        "Knead (踩奶)",                () => c.PlayAnimation("knead"));
            r.Register("batpaw",       "Bat paw (拍空气)",            () => c.PlayAnimation("batpaw"));
            r.Register("pounce",       "Pounce (扑跳)",               () => c.PlayAnimation("pounce"));
            r.Register("spin",         "Spin (开心转圈)",             () => c.PlayAnimation("spin"));
            // The seven slack entries are plain one-shot animations, separate from the "fish"
            // state registered further down.
            r.Register("slack1",       "Slack: stretch (摸鱼伸懒腰)",  () => c.PlayAnimation("slack1"));
            r.Register("slack2",       "Slack: zone out (摸鱼走神)",   () => c.PlayAnimation("slack2"));
            r.Register("slack3",       "Slack: doze (摸鱼打盹)",       () => c.PlayAnimation("slack3"));
            r.Register("slack4",       "Slack: wash (摸鱼洗脸)",       () => c.PlayAnimation("slack4"));
            r.Register("slack5",       "Slack: flop (摸鱼瘫软)",       () => c.PlayAnimation("slack5"));
            r.Register("slack6",       "Slack: nibble (摸鱼啃爪)",     () => c.PlayAnimation("slack6"));
            r.Register("slack7",       "Slack: peek (摸鱼盯梢)",       () => c.PlayAnimation("slack7"));
            // Registered as a one-shot like the others, even though its name suggests a loop; how
            // long it runs is up to PlayAnimation.
            r.Register("idleloop",     "Idle loop (静息循环)",         () => c.PlayAnimation("idleloop"));
            r.Register("lazystretch",  "Lazy stretch (伸懒腰)",       () => c.PlayAnimation("lazystretch"));
            r.Register("ballplay",     "Ball play (玩小球)",           () => c.PlayAnimation("ballplay"));
            r.Register("batball",      "Bat ball (拍打小球)",          () => c.PlayAnimation("batball"));
            r.Register("sniffscratch", "Sniff & scratch (嗅闻抓地板)", () => c.PlayAnimation("sniffscratch"));
            r.Register("butterflyplay1","Butterfly play 1 (蝴蝶嬉戏1)", () => c.PlayAnimation("butterflyplay1"));
            r.Register("plead",        "Plead (卖萌可怜特写)",         () => c.PlayAnimation("plead"));
            // The id "walk" triggers only an animation, not any movement method on the controller.
            r.Register("walk",         "Walk with toys (走路玩玩具)", () => c.PlayAnimation("walk"));
            r.Register("jump",         "Jump (正面跳跃)",            () => c.PlayAnimation("jump"));
            r.Register("jumpleft",     "Jump left (向左跳跃)",        () => c.PlayAnimation("jumpleft"));
            r.Register("jumpright",    "Jump right (向右跳跃)",       () => c.PlayAnimation("jumpright"));
            r.Register("lazystretch2", "Lazy stretch 2 (伸懒腰2)",    () => c.PlayAnimation("lazystretch2"));
            r.Register("headpat",      "Head pat (摸摸头)",          () => c.PlayAnimation("headpat"));
            r.Register("tailstretch",  "Tail & stretch (踩尾巴-伸懒腰)", () => c.PlayAnimation("tailstretch"));
            r.Register("rollover",     "Roll over (躺下打滚)",        () => c.PlayAnimation("rollover"));
            r.Register("scratchear",   "Scratch ear (前爪挠耳朵)",    () => c.PlayAnimation("scratchear"));
            // The id here is "knitonce" but the animation name passed is "knit", because the id
            // "knit" is taken below by the continuous knitting work state.
            r.Register("knitonce",     "Knit once (织毛衣一次)",       () => c.PlayAnimation("knit"));
            r.Register("lickpit",      "Lick flank (舔嘎吱窝)",       () => c.PlayAnimation("lickpit"));
            r.Register("heart",        "Heart gesture (比心)",        () => c.PlayAnimation("heart"));
            r.Register("eat",          "Eat (吃饭)",                  () => c.PlayAnimation("eat"));
            r.Register("drink",        "Drink (喝水)",                () => c.PlayAnimation("drink"));
            r.Register("swayidle",     "Sway (左右摇摆静息)",          () => c.PlayAnimation("swayidle"));
            // The eight look entries cover four straight and four diagonal directions, each a
            // separate animation name.
            r.Register("lookup",       "Look up (抬头看)",            () => c.PlayAnimation("lookup"));
            r.Register("lookdown",     "Look down (低头看)",          () => c.PlayAnimation("lookdown"));
            r.Register("lookleft",     "Look left (看左)",            () => c.PlayAnimation("lookleft"));
            r.Register("lookright",    "Look right (看右)",           () => c.PlayAnimation("lookright"));
            r.Register("lookupleft",   "Look up-left (看左上)",        () => c.PlayAnimation("lookupleft"));
            r.Register("lookupright",  "Look up-right (看右上)",       () => c.PlayAnimation("lookupright"));
            r.Register("lookdownleft", "Look down-left (看左下)",      () => c.PlayAnimation("lookdownleft"));
            r.Register("lookdownright","Look down-right (看右下)",     () => c.PlayAnimation("lookdownright"));

            // --- Rest: posture + sleep ---
            r.Register("lie",       "Lie down (趴下休息)",        () => c.LieRest());
            // Posture switches call dedicated controller methods rather than PlayAnimation, so
            // they go through the controller's own posture logic.
            r.Register("swapsit",   "Sit posture (切换坐姿)",      () => c.SwapToSit());
            r.Register("swapstand", "Stand posture (切换站姿)",    () => c.SwapToStand());
            r.Register("sleep",     "Sleep (睡觉)",              () => c.Sleep());
            // Paw-tuck rest goes through the generic Rest method with a style string, unlike "lie"
            // and "sleep", which have their own methods.
            r.Register("tuck",      "Rest: paw-tuck (休息-农民揣)",() => c.Rest("tuck"));
            // Paired with "sleep" and "tuck"; the menu has no per-style wake entry, so this one
            // entry serves all rest styles.
            r.Register("wakeup",    "Wake up (起床)",            () => c.WakeUp());

            // --- Work state ---
            r.Register("work",      "Work: writing (忙碌-写字)",   () => c.Work("write"));
            r.Register("phone",     "Work: phone (忙碌-玩手机)",    () => c.Work("phone"));
            // Continuous knitting state; compare "knitonce", which plays the same animation name
            // once.
            r.Register("knit",      "Knit state (织毛衣-持续)",     () => c.Work("knit"));
            // Both "workdone" and "fishstop" call StopWork, so stopping the fish state shares the
            // work-state exit path.
            r.Register("workdone",  "Finish work (忙完收工)",      () => c.StopWork());
            r.Register("fish",      "Touch fish (摸鱼)",          () => c.Fish());
            r.Register("fishstop",  "Stop fish (不摸辣)",         () => c.StopWork());
            // Play has its own stop method, unlike fish, which reuses StopWork.
            r.Register("play",      "Play (玩耍)",                () => c.Play());
            r.Register("playstop",  "Stop play (结束玩耍)",        () => c.StopPlay());

            // --- Hide on screen edges ---
            r.Register("hideleft",  "Hide: left wall (贴左墙藏起)",  () => c.HideToWall(WallSide.Left));
            r.Register("hideright", "Hide: right wall (贴右墙藏起)", () => c.HideToWall(WallSide.Right));
            // A single come-out entry serves both walls, so the controller must know which wall
            // the pet is hiding on.
            r.Register("comeout",   "Come out (出来吧!)",          () => c.ComeOutFromWall());

            // --- Keep-awake toggle ---
            r.Register("keepawake", "Toggle keep-awake (别让电脑关机)", () => c.ToggleKeepAwake());

            // --- System state ---
            r.Register("screenshot",        "Camera pose (举相机)",       () => c.PlayAnimation("screenshot"));
            // Listed under system state, but like "screenshot" it only plays an animation rather
            // than starting a SystemActivity.
            r.Register("screenrecord",      "Camcorder pose (举摄像机)",   () => c.PlayAnimation("screenrecord"));
            // Each ctx entry starts one SystemActivity value; "ctx-stop" below ends whichever one
            // is running.
            r.Register("ctx-music",         "State: music (听音乐)",       () => c.StartSystemActivity(SystemActivity.Music));
            r.Register("ctx-video",         "State: video (看视频)",       () => c.StartSystemActivity(SystemActivity.Video));
            r.Register("ctx-coding",        "State: coding (编程)",        () => c.StartSystemActivity(SystemActivity.Coding));
            r.Register("ctx-office",        "State: office (办公)",        () => c.StartSystemActivity(SystemActivity.Office));
            r.Register("ctx-aircon",        "State: air conditioning (吹空调)", () => c.StartSystemActivity(SystemActivity.Aircon));
            r.Register("ctx-stop",          "Stop state (歇会儿)",         () => c.StopSystemActivity());

            // --- Window ---
            r.Register("show", "Show (显示)", () => c.SetVisible(true));
            // Show and hide both go through SetVisible with a flag.
            r.Register("hide", "Hide (隐藏)", () => c.SetVisible(false));
        }
    }
}
