// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
using System.Collections.Generic;

namespace SolidWorks.Interop.sldworks;

public partial interface IConfigurationManager
{
    IConfiguration ActiveConfiguration { get; }
}

public partial interface IConfiguration
{
    object AddExplodeStep2(double distanceMeters, int axisIndex, bool reverseDirection, double noRotationRadians, int unknownRotationAxis, bool rotateEachComponentAboutItsOwnOrigin, bool reverseRotation, bool letSolidWorksSpaceTheComponents, ref int errorCode);
    bool DeleteExplodeStep(string name);
    object GetExplodeStep(int index);
    int GetNumberOfExplodeSteps();
    IComponent2 GetRootComponent3(bool arg1);
    string Name { get; set; }
    int Type { get; }
}

public partial interface ICustomPropertyManager
{
    int Add3(string name, int typeCode, string value, int customPropertyAddOption);
    int Count { get; }
    int Delete2(string name);
    void Get3(string name, bool arg2, out string arg3, out string arg4);
    bool Get4(string name, bool resolveCustomPropertyFromCache, out string val, out string resolvedValue);
    void Get5(string key, bool arg2, out string arg3, out object arg4, out object arg5);
    int Get6(string name, bool useCached, out string valOut, out string resolved, out bool wasResolved, out bool linkToProperty);
    int GetType2(string name);
    int Set2(string name, string value);
}

public partial interface CustomPropertyManager : ICustomPropertyManager
{
}

public partial interface IEquationMgr
{
    int Add(int arg1, string expression);
    int Add2(int arg1, string expression, bool arg3);
    int Add3(int arg1, string expression, bool arg3, int swAllConfigurations, object arg5);
    void Delete(int newIndex);
    void EvaluateAll();
    int GetCount();
    string get_Equation(int index);
    bool get_GlobalVariable(int i);
    double get_Value(int index);
    void set_Equation(int index, string previous);
}

public partial interface IDimension
{
    IMathVector DimensionLineDirection { get; }
    int DrivenState { get; set; }
    string FullName { get; }
    object GetFeatureOwner();
    string GetNameForSelection();
    double GetSystemValue2(string arg1);
    object GetSystemValue3(int whichConfig, object configNames);
    string GetToleranceFitValues();
    int GetToleranceType();
    object GetToleranceValues();
    string Name { get; set; }
    bool ReadOnly { get; }
    int SetSystemValue3(double meters, int whichConfig, object configNamesArg);
    double SystemValue { get; }
    double Value { get; }
    new int GetType();
}

public partial interface IMassProperty2
{
    object GetMomentOfInertia(int arg1);
    bool IncludeHiddenBodiesOrComponents { get; set; }
    double Mass { get; }
    object PrincipalMomentsOfInertia { get; }
    bool Recalculate();
    bool UseSystemUnits { get; set; }
    double Volume { get; }
    object get_PrincipalAxesOfInertia(int axis);
}

public partial interface IMassProperty
{
    object GetMomentOfInertia(int arg1);
    object PrincipleMomentsOfInertia { get; }
    object get_PrincipleAxesOfInertia(int axis);
}

public partial interface IUserUnit
{
    string GetFullUnitName(bool arg1);
    string GetUnitsString(bool arg1);
}
