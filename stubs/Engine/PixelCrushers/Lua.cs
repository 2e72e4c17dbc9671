// Stand-in for the Pixel Crushers Dialogue System: its Lua environment, run by MoonSharp.
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using MoonSharp.Interpreter;
using UnityEngine;

namespace Language.Lua
{
    public class LuaValue
    {
        internal readonly DynValue d;
        internal LuaValue(DynValue d) { this.d = d; }
        internal static LuaValue Wrap(DynValue d) => d == null || d.IsNil() ? null : d.Type == DataType.Table ? new LuaTable(d.Table) : new LuaValue(d);
        public override string ToString() => d.Type == DataType.String ? d.String : d.ToPrintString();
    }

    public class LuaTable : LuaValue
    {
        internal LuaTable(Table t) : base(DynValue.NewTable(t)) { }
        public LuaValue GetValue(string key) => Wrap(d.Table.Get(key));
    }
}

namespace PixelCrushers.DialogueSystem
{
    public struct Result
    {
        readonly DynValue v;
        internal Result(DynValue v) { this.v = v; }
        public bool hasReturnValue => v != null && !v.IsNil();
        public string asString => !hasReturnValue ? string.Empty : v.Type == DataType.String ? v.String : v.ToPrintString();
        public string AsString => asString;
        public bool asBool => hasReturnValue && (v.Type == DataType.Boolean ? v.Boolean : v.Type == DataType.Number ? v.Number != 0 : string.Equals(asString, "true", StringComparison.OrdinalIgnoreCase));
        public float asFloat => hasReturnValue && (v.CastToNumber() is double n) ? (float)n : 0f;
        public int asInt => (int)asFloat;
    }

    public static class SymbolExtensions
    {
        public static MethodInfo GetMethodInfo(Expression<Action> expression) => ((MethodCallExpression)expression.Body).Method;
    }

    public static class Lua
    {
        static Script script;
        public static readonly Result NoResult = new Result(DynValue.Nil);
        static Lua() { EngineRuntime.OnReset += () => script = null; }

        internal static Script Script
        {
            get
            {
                if (script != null) return script;
                var o = Console.Out; // MoonSharp takes UnityEngine's names for Unity and prints a loader error once
                Console.SetOut(System.IO.TextWriter.Null);
                try { script = new Script(CoreModules.Preset_SoftSandbox); } finally { Console.SetOut(o); }
                DialogueLua.NewTables();
                var q = typeof(QuestLog);
                // Only these four quest functions are registered when the script is created,
                // whereas the Dialogue System registers further quest and utility functions.
                RegisterFunction("CurrentQuestState", null, q.GetMethod("CurrentQuestState"));
                RegisterFunction("SetQuestState", null, q.GetMethod("SetQuestState", new[] { typeof(string), typeof(string) }));
                RegisterFunction("CurrentQuestEntryState", null, q.GetMethod("CurrentQuestEntryState"));
                RegisterFunction("SetQuestEntryState", null, q.GetMethod("SetQuestEntryState", new[] { typeof(string), typeof(int), typeof(string) }));
                return script;
            }
        }

        public static Language.Lua.LuaTable Environment => new Language.Lua.LuaTable(Script.Globals);

        /// <summary>
        /// The debug argument is ignored in this stub, whereas the Dialogue System logs the code
        /// and its result when it is true.
        /// </summary>
        public static Result Run(string luaCode, bool debug = false, bool allowExceptions = false)
        {
            if (string.IsNullOrEmpty(luaCode)) return NoResult;
            try { return new Result(Script.DoString(luaCode)); }
            catch (Exception e)
            {
                if (allowExceptions) throw;
                Debug.LogError($"Dialogue System: Lua code '{luaCode}' threw exception '{(e is InterpreterException ie ? ie.DecoratedMessage ?? e.Message : e.Message)}'");
                return NoResult;
            }
        }

        internal static DynValue Eval(string expression)
        {
            try { return Script.DoString("return " + expression); } catch (Exception) { return DynValue.Nil; }
        }

        public static void RegisterFunction(string functionName, object target, MethodInfo method)
        {
            Script.Globals[functionName] = DynValue.NewCallback((ctx, args) =>
            {
                var ps = method.GetParameters();
                var a = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++) a[i] = ToClr(i < args.Count ? args[i] : DynValue.Nil, ps[i].ParameterType);
                return DynValue.FromObject(ctx.GetScript(), method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, a, null));
            });
        }

        public static void UnregisterFunction(string functionName) => Script.Globals.Set(functionName, DynValue.Nil);

        static object ToClr(DynValue v, Type t)
        {
            if (t == typeof(string)) return v.IsNil() ? null : v.Type == DataType.String ? v.String : v.ToPrintString();
            if (t == typeof(bool)) return v.CastToBool();
            if (t.IsPrimitive) return Convert.ChangeType(v.CastToNumber() ?? 0, t);
            return v.IsNil() ? null : v.ToObject();
        }

        internal static string Serialize(DynValue v)
        {
            switch (v.Type)
            {
                case DataType.String: return "\"" + v.String.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"";
                case DataType.Number: return v.Number.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                case DataType.Boolean: return v.Boolean ? "true" : "false";
                case DataType.Table:
                    var sb = new StringBuilder("{");
                    foreach (var p in v.Table.Pairs)
                    {
                        if (p.Value.Type == DataType.Function || p.Value.Type == DataType.ClrFunction) continue;
                        sb.Append('[').Append(Serialize(p.Key)).Append("]=").Append(Serialize(p.Value)).Append(',');
                    }
                    return sb.Append('}').ToString();
                default: return "nil";
            }
        }
    }

    public static class DialogueLua
    {
        public static string StringToTableIndex(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            return sb.ToString();
        }

        public static Result GetVariable(string variable) => new Result(Table("Variable").Get(StringToTableIndex(variable)));
        public static void SetVariable(string variable, object value) => Table("Variable").Set(StringToTableIndex(variable), DynValue.FromObject(Lua.Script, value));

        internal static Table Table(string name) => Lua.Script.Globals.Get(name).Table ?? new Table(Lua.Script);

        internal static DynValue GetField(string table, string element, string field)
        {
            var row = Table(table).Get(StringToTableIndex(element));
            return row.Type == DataType.Table ? row.Table.Get(field) : DynValue.Nil;
        }

        internal static void SetField(string table, string element, string field, object value)
        {
            var t = Table(table);
            string key = StringToTableIndex(element);
            var row = t.Get(key);
            if (row.Type != DataType.Table) { row = DynValue.NewTable(Lua.Script); row.Table["Name"] = element; t[key] = row; }
            row.Table[field] = DynValue.FromObject(Lua.Script, value);
        }

        internal static void NewTables()
        {
            var g = Lua.Script.Globals;
            var item = new Table(Lua.Script);
            // Only the Actor, Item, Quest and Variable tables are made here, whereas the Dialogue
            // System also keeps a Location table.
            g["Actor"] = new Table(Lua.Script); g["Item"] = item; g["Quest"] = item; g["Variable"] = new Table(Lua.Script);
        }

        internal static void Load(DialogueDatabase db)
        {
            NewTables();
            if (db == null) return;
            foreach (var a in db.actors) LoadAsset("Actor", a);
            foreach (var i in db.items) LoadAsset("Item", i);
            foreach (var v in db.variables) Table("Variable")[StringToTableIndex(v.Name)] = Parse(v.LookupValue("Initial Value"));
        }

        static void LoadAsset(string table, Asset a)
        {
            var row = new Table(Lua.Script);
            foreach (var f in a.fields) row[f.title] = Parse(f.value);
            Table(table)[StringToTableIndex(a.Name)] = row;
        }

        static DynValue Parse(string s)
        {
            if (s == null) return DynValue.Nil;
            if (bool.TryParse(s, out bool b)) return DynValue.NewBoolean(b);
            if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n)) return DynValue.NewNumber(n);
            return DynValue.NewString(s);
        }
    }

    public enum LuaWatchFrequency { EveryDialogueEntry }

    public delegate void LuaChangedDelegate(LuaWatchItem luaWatchItem, Result newValue);

    public class LuaWatchItem
    {
        public string luaExpression;
        public LuaWatchFrequency frequency;
        public LuaChangedDelegate luaChangedHandler;
        string currentValue;

        public LuaWatchItem(string luaExpression, LuaWatchFrequency frequency, LuaChangedDelegate luaChangedHandler)
        {
            this.luaExpression = luaExpression; this.frequency = frequency; this.luaChangedHandler = luaChangedHandler;
            currentValue = new Result(Lua.Eval(luaExpression)).asString;
        }

        public void Check()
        {
            var r = new Result(Lua.Eval(luaExpression));
            if (r.asString == currentValue) return;
            currentValue = r.asString;
            luaChangedHandler?.Invoke(this, r);
        }
    }
}
