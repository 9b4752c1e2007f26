// Stand-in for RhinoCommon (Rhino 8): getting objects from the user. Not the real library.
// No one sits at the command prompt: a get takes the objects already selected in the active document (when
// pre-selection is enabled) and is otherwise cancelled.
using Rhino.Commands;
using Rhino.DocObjects;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Object = 12 }
}

namespace Rhino.Input.Custom
{
    public class GetObject
    {
        private bool _preSelect;
        private ObjRef[] _objects = [];
        private Result _result = Result.Cancel;

        public ObjectType GeometryFilter { get; set; }
        public bool GroupSelect { get; set; }
        public bool SubObjectSelect { get; set; }

        public void SetCommandPrompt(string prompt) { }

        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => _preSelect = enable;

        /// <summary>Takes the selected objects the filter accepts; cancelled when fewer than the minimum (at least one).</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            var picked = !_preSelect || RhinoDoc.ActiveDoc is not { } doc ? [] : doc.Objects.GetSelectedObjects(false, false)
                .Where(o => GeometryFilter == ObjectType.None || (o.ObjectType & GeometryFilter) != 0).ToList();
            if (picked.Count < Math.Max(minimumNumber, 1) || (maximumNumber > 0 && picked.Count > maximumNumber))
                return GetResult.Cancel;
            _objects = picked.Select(o => new ObjRef(o)).ToArray();
            _result = Result.Success;
            return GetResult.Object;
        }

        public Result CommandResult() => _result;

        public ObjRef[] Objects() => _objects;
    }
}
