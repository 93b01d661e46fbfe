namespace CastScreen.Windows;

public enum CastMode { Mirror, Extend, Window }
