namespace SELVEREN.Common { }
