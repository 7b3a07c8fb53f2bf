using System.IO;
using telrevia;
using Xunit;

public class CWPFControlInHwndTests
{
	// bChargeDependance ne touche aucun type WPF : c'est le seul chemin qui tourne hors de Windows
	[Fact]
	public void bChargeDependance_ChargeUneAssemblyExistanteEtRendLaRaisonDUnEchec()
	{
		CWPFControlInHwnd clControl = new CWPFControlInHwnd();

		// The xunit assembly is always on disk, so loading succeeds.
		Assert.True(clControl.bChargeDependance(typeof(Assert).Assembly.Location));

		// This file is expected to be absent; the error text must name it.
		string sAbsente = Path.Combine(Path.GetTempPath(), "telrevia_absente.dll");
		Assert.False(clControl.bChargeDependance(sAbsente));
		Assert.Contains("telrevia_absente.dll", clControl.sGetLastError());
	}
}
