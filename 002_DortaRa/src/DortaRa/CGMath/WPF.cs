namespace DortaRa.CGMath.WPF {
}
