/*
 * Decides whether a behavior script can be placed with a given model in the current level, and
 * suggests models for it. The constructor gathers all state up front: the set of models the level
 * loads, numeric model ids, every behavior script body from behavior_data.c, and a map from each
 * behavior to the models it is placed with. Those placements come from level OBJECT calls, macro
 * presets and SET_MODEL calls in custom behaviors. The public queries only read that state, except
 * that ModelWarning fills a per-pair cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services
{
    public sealed class BehaviorCompatibility
    {
        /// <summary>
        /// Model names the level loads; lookups go through SameModel, so this set may hold a
        /// different alias of the same id.
        /// </summary>
        readonly HashSet<string> loaded;
        /// <summary>
        /// Maps a model macro name to its numeric id; used only to treat distinct names with equal
        /// ids as the same model.
        /// </summary>
        readonly Dictionary<string, int> ids;
        readonly BehaviorModelCompatibility modelCompatibility;
        readonly string projectRoot;
        /// <summary>
        /// Maps a behavior name to the raw text between the braces of its BehaviorScript array; a
        /// key being present is what counts as the behavior being defined.
        /// </summary>
        readonly Dictionary<string, string> scripts=new Dictionary<string,string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a behavior name to every model it was seen placed with; filled by Register and read
        /// by SuggestedModel.
        /// </summary>
        readonly Dictionary<string, HashSet<string>> placements=new Dictionary<string,HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Caches ModelWarning results, null included, keyed by the behavior and model as passed
        /// in.
        /// </summary>
        readonly Dictionary<(string behavior,string model), string> modelChecks=new Dictionary<(string,string),string>();
        public BehaviorCompatibility(string root, IEnumerable<string> supportedModels, string levelDirectory=null)
        {
            projectRoot=root;
            modelCompatibility=new BehaviorModelCompatibility(root, levelDirectory);
            loaded=LoadedModels(root, levelDirectory, supportedModels);
            ids=new ObjectParser().ParseModelIds(Path.Combine(root,"include","model_ids.h"));
            var behaviors=Path.Combine(root,"data","behavior_data.c");
            // The regex is lazy, so each body ends at the first "};"; a later definition with the
            // same name overwrites an earlier one.
            if(File.Exists(behaviors))
                foreach(Match m in Regex.Matches(ActorSourceReader.Read(behaviors,null,false,false,false,null),
                    @"\bBehaviorScript\s+(\w+)\s*\[\s*\]\s*=\s*\{([\s\S]*?)\};"))
                    scripts[m.Groups[1].Value]=m.Groups[2].Value;
            var levels=Path.Combine(root,"levels");
            if(Directory.Exists(levels))
                foreach(var script in Directory.EnumerateFiles(levels,"script.c",System.IO.SearchOption.AllDirectories))
                {
                    var source=ActorSourceReader.Read(script,null,false,false,false,null);
                    // Argument 0 is the model and argument 8 the behavior; calls with fewer than
                    // nine arguments are skipped.
                    foreach(var call in CSourceCalls.Read(source,name=>name=="OBJECT"||name=="OBJECT_WITH_ACTS"))
                        if(call.Arguments.Count>=9) Register(call.Argument(source,8),call.Argument(source,0));
                }
            var presets=Path.Combine(root,"include","macro_presets.inc.c");
            if(File.Exists(presets))
                foreach(var preset in new MacroObjectParser().ParsePresets(presets).Values)
                    Register(preset.Behavior,preset.Model);
            // Only scripts whose names start with bhvCustom add their own single-argument
            // SET_MODEL models as placements.
            foreach(var custom in scripts.Where(pair=>pair.Key.StartsWith("bhvCustom",StringComparison.Ordinal)))
                foreach(var call in CSourceCalls.Read(custom.Value,name=>name=="SET_MODEL"))
                    if(call.Arguments.Count==1) Register(custom.Key,call.Argument(custom.Value,0));
        }
        /// <summary>
        /// Falls back to the supplied model list when no level directory is given or either script
        /// file is missing. Otherwise it returns the union of the global loads in
        /// level_main_scripts_entry and the models loaded by the level script, following JUMP_LINK
        /// targets into arrays defined in levels/scripts.c.
        /// </summary>
        static HashSet<string> LoadedModels(string root, string levelDirectory, IEnumerable<string> fallback)
        {
            var source=levelDirectory==null?null:Path.Combine(levelDirectory,"script.c");
            var scriptSource=Path.Combine(root,"levels","scripts.c");
            if(source==null || !File.Exists(source) || !File.Exists(scriptSource)) return fallback.ToHashSet(StringComparer.Ordinal);
            var levelSource=ActorSourceReader.Read(source,null,false,false,false,null);
            var scriptSourceText=ActorSourceReader.Read(scriptSource,null,false,false,false,null);
            // Arrays are keyed by name, and the first definition wins when scripts.c defines a
            // name more than once.
            var arrays=Regex.Matches(scriptSourceText,@"\bLevelScript\s+(\w+)\s*\[[^\]]*\]\s*=\s*\{([\s\S]*?)\};")
                .Cast<Match>().GroupBy(m=>m.Groups[1].Value).ToDictionary(g=>g.Key,g=>g.First().Groups[2].Value);
            var result=new HashSet<string>(StringComparer.Ordinal);
            var visited=new HashSet<string>(StringComparer.Ordinal);
            // A JUMP_LINK name is recorded in visited before recursing, so a cycle or repeated
            // link is scanned once; link targets not defined in scripts.c are ignored. Every other
            // matched call, MARIO included, adds its first argument to the result.
            void Scan(string source)
            {
                foreach(var call in CSourceCalls.Read(source,name=>name=="LOAD_MODEL_FROM_GEO"||
                    name=="LOAD_MODEL_FROM_DL"||name=="JUMP_LINK"||name=="MARIO"))
                    if(call.Arguments.Count!=0)
                    {
                        var model=call.Argument(source,0);
                        if(call.Name=="JUMP_LINK")
                        {
                            if(visited.Add(model) && arrays.TryGetValue(model,out var nested)) Scan(nested);
                        }
                        else result.Add(model);
                    }
            }
            // Only the two LOAD_MODEL macros count here, so JUMP_LINKs inside the entry script are
            // not followed.
            if(arrays.TryGetValue("level_main_scripts_entry",out var entry))
                foreach(var call in CSourceCalls.Read(entry,name=>name=="LOAD_MODEL_FROM_GEO"||name=="LOAD_MODEL_FROM_DL"))
                    if(call.Arguments.Count>0) result.Add(call.Argument(entry,0));
            Scan(levelSource);
            return result;
        }
        void Register(string behavior,string model)
        {
            if(!placements.TryGetValue(behavior,out var models)) placements[behavior]=models=new HashSet<string>(StringComparer.Ordinal);
            models.Add(model);
        }
        /// <summary>
        /// Example: if model_ids.h gives MODEL_A and MODEL_B both id 5,
        /// SameModel("MODEL_A","MODEL_B") is true; names missing from ids match only themselves.
        /// </summary>
        bool SameModel(string a,string b)=>a==b ||
            (ids.TryGetValue(a,out int x) && ids.TryGetValue(b,out int y) && x==y);
        /// <summary>
        /// MODEL_NONE counts as loaded in every level; any other name is compared against each
        /// loaded entry in turn.
        /// </summary>
        bool Loaded(string model)=>model=="MODEL_NONE" || loaded.Any(value=>SameModel(model,value));
        /// <summary>
        /// Returns the first placement model, in default string order, that the level loads, or
        /// null when the behavior was never placed or none of its models is loaded. Example:
        /// placements {MODEL_B, MODEL_A} with only MODEL_B loaded yields MODEL_B.
        /// </summary>
        public string SuggestedModel(string behavior) => placements.TryGetValue(behavior,out var models)
            ? models.OrderBy(value=>value).FirstOrDefault(Loaded) : null;
        /// <summary>
        /// Checks run in a fixed order, and the first failing one supplies the message; null means
        /// no rejection. The loaded check precedes the Mario check, so an unloaded model is
        /// reported first.
        /// </summary>
        public string Rejection(string behavior,string model)
        {
            if(!scripts.ContainsKey(behavior)) return "This behavior has no definition in the active source";
            if(!Loaded(model)) return "The selected model is not loaded by this level";
            if(behavior=="bhvMario") return "The Mario behavior requires the player spawn record; use the level Mario spawn instead of a standard object";
            return Dependencies(behavior,new HashSet<string>(StringComparer.Ordinal));
        }
        public string ModelWarning(string behavior,string model)
        {
            // An installed custom animation suppresses the warning before the cache is consulted,
            // so it takes effect even for pairs already cached.
            if(CustomObjectAnimations.IsInstalled(projectRoot,model,behavior)) return null;
            if(modelChecks.TryGetValue((behavior,model),out var cached)) return cached;
            var commands=new List<(string Name,string[] Arguments)>();
            var visited=new HashSet<string>(StringComparer.Ordinal);
            // Collects LOAD_ANIMATIONS, ANIMATE and SET_MODEL calls in script order. A CALL target
            // is inlined and scanning then continues, while a GOTO target is inlined and ends the
            // current script. Each script name is visited once.
            void Scan(string name)
            {
                if(!visited.Add(name) || !scripts.TryGetValue(name,out var source)) return;
                foreach(var call in CSourceCalls.Read(source,n=>n=="LOAD_ANIMATIONS"||n=="ANIMATE"||
                    n=="SET_MODEL"||n=="GOTO"||n=="CALL"))
                {
                    var arguments=Enumerable.Range(0,call.Arguments.Count).Select(i=>call.Argument(source,i)).ToArray();
                    if(call.Name=="GOTO"||call.Name=="CALL")
                    {
                        if(arguments.Length!=0) Scan(arguments[0]);
                        if(call.Name=="GOTO") return;
                        continue;
                    }
                    commands.Add((call.Name,arguments));
                }
            }
            Scan(behavior);
            // placementModel starts as the chosen model and is replaced by any literal MODEL_
            // constant in a SET_MODEL, so each ANIMATE is checked against the model in effect at
            // that point.
            string bank=null,placementModel=model;
            foreach(var command in commands)
            {
                if(command.Name=="SET_MODEL" && command.Arguments.Length!=0 &&
                    Regex.IsMatch(command.Arguments[0],@"^MODEL_\w+$")) placementModel=command.Arguments[0];
                // Only animation banks assigned to oAnimations are tracked; an ANIMATE before any
                // such load is not checked.
                if(command.Name=="LOAD_ANIMATIONS" && command.Arguments.Length>1 && command.Arguments[0]=="oAnimations")
                    bank=command.Arguments[1];
                // Example: LOAD_ANIMATIONS(oAnimations, bank_anims) followed by ANIMATE(2) asks
                // modelCompatibility about index 2 of bank_anims for the current model; the first
                // non-null answer is cached and returned. Non-numeric indices are skipped.
                if(command.Name=="ANIMATE" && bank!=null && command.Arguments.Length!=0 &&
                    int.TryParse(command.Arguments[0],out int index))
                {
                    var rejection=modelCompatibility.Rejection(placementModel,bank,index);
                    if(rejection!=null) return modelChecks[(behavior,model)]=rejection;
                }
            }
            return modelChecks[(behavior,model)]=null;
        }
        /// <summary>
        /// Returns null for bhvMario, for undefined behaviors and for models with no actor.
        /// bhvStaticObject returns the model's actor directly. Any other behavior returns it only
        /// when it loads an oAnimations bank whose known actor differs from the model's actor.
        /// </summary>
        public string CustomAnimationActor(string behavior,string model)
        {
            if(behavior=="bhvMario" || !scripts.ContainsKey(behavior)) return null;
            var actor=modelCompatibility.ModelActor(model);
            if(actor==null) return null;
            var banks=new List<string>();
            var visited=new HashSet<string>(StringComparer.Ordinal);
            void Scan(string name)
            {
                if(!visited.Add(name) || !scripts.TryGetValue(name,out var source)) return;
                // Any other matched call with an argument is followed as a script name, including
                // a LOAD_ANIMATIONS that does not target oAnimations; names that are not scripts
                // stop at the lookup.
                foreach(var call in CSourceCalls.Read(source,n=>n=="LOAD_ANIMATIONS"||n=="GOTO"||n=="CALL"))
                {
                    if(call.Name=="LOAD_ANIMATIONS" && call.Arguments.Count>1 &&
                        call.Argument(source,0)=="oAnimations") banks.Add(call.Argument(source,1));
                    else if(call.Arguments.Count>0) Scan(call.Argument(source,0));
                    if(call.Name=="GOTO") return;
                }
            }
            Scan(behavior);
            if(behavior!="bhvStaticObject") {
                // Banks with no known actor are ignored, so a behavior whose banks all map to this
                // actor or to nothing yields null.
                if(!banks.Any(bank=>
                {
                    var bankActor=modelCompatibility.BankActor(bank);
                    return bankActor!=null && bankActor!=actor;
                })) return null;
            }
            return actor;
        }
        /// <summary>
        /// Depth-first walk over every argument of every call in the script, recursing into
        /// arguments that name other behavior scripts. The first literal MODEL_ constant that is
        /// not loaded ends the walk with a message. The visited set is shared by the whole walk, so
        /// each script is checked once and cycles terminate.
        /// </summary>
        string Dependencies(string behavior,HashSet<string> visited)
        {
            if(!visited.Add(behavior) || !scripts.TryGetValue(behavior,out var source)) return null;
            foreach(var call in CSourceCalls.Read(source,_=>true))
                for(int i=0;i<call.Arguments.Count;i++)
                {
                    var argument=call.Argument(source,i);
                    if(Regex.IsMatch(argument,@"^MODEL_\w+$") && !Loaded(argument))
                        return "This behavior requires a model that is not loaded: "+argument;
                    if(scripts.ContainsKey(argument))
                    {
                        var dependency=Dependencies(argument,visited);
                        if(dependency!=null) return dependency;
                    }
                }
            return null;
        }
    }
}
