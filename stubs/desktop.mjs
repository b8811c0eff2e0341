// Stand-in for the game's local service, which is not part of this source: it opens the game's
// save file through node:sqlite, the reason the launcher asks for Node.js 24, and tells the
// launcher through the --launch-result file whether the game could open.
import { writeFileSync } from "node:fs";
import { DatabaseSync } from "node:sqlite";

const result = process.argv[process.argv.indexOf("--launch-result") + 1];
let answer = "OK\n";
try
{
  const database = new DatabaseSync(new URL("save.db", import.meta.url));
  database.exec("CREATE TABLE IF NOT EXISTS save (key TEXT PRIMARY KEY, value TEXT)");
  database.close();
}
catch (error)
{
  answer = "ERROR\n" + error.message + "\n";
}
writeFileSync(result, answer);
